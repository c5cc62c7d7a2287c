/*
 * Deserializes each incoming text message into a BrowserMessage and stores it in one of the shared
 * static caches on DocumentSocketServer. A newer message for the same key replaces the older one.
 */
using System;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            // Makes the handshake ignore any extensions the client requests.
            IgnoreExtensions = true;
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var jsonData = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

            // A message that carries a process id goes only to the id cache and never to the name
            // cache.
            if (jsonData.ProcessId is not null)
            {
                DocumentSocketServer.DocumentCacheById[jsonData.ProcessId.Value] = jsonData;
                return;
            }

            // Lowercased so it matches the lowercased key that getBrowserMessage looks up.
            DocumentSocketServer.DocumentCacheByProcessName[jsonData.ProcessName.ToLower()] = jsonData;
        }

        protected override void OnOpen()
        {
        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
