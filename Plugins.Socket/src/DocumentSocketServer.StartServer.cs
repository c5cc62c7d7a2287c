using System;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>
        /// Starts the WebSocket server on the port unless it is already listening; a failed start is
        /// logged and tried again at the next timer tick.
        /// </summary>
        private void StartServer()
        {
            lock (this)
            {
                if (server is not null && server.IsListening)
                {
                    return;
                }

                try
                {
                    server = new WebSocketServer(port);
                    server.AddWebSocketService<DocumentExtension>("/");
                    server.Start();
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }
    }
}
