using System;
using System.Linq;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using WebSocketSharp;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>A WebSocket client plays the browser extension. The caches are static, so each test
    /// uses its own process names; a second load fails to bind (logged) while the first server listens.</summary>
    public class SocketTests
    {
        private readonly IDocumentRetreiver _retreiver;
        private readonly IApplicationStatusProvider _status;

        public SocketTests()
        {
            var container = PluginHost.Load("Plugins.Socket");
            _retreiver = container.GetAllInstances<IDocumentRetreiver>().Single();
            _status = container.GetAllInstances<IApplicationStatusProvider>().Single();
        }

        /// <summary>Sends the message as the extension does and waits briefly until it is seen. A message
        /// that reaches the server while it still opens the session is lost on this runtime (the
        /// WebSocket library hands it on through Delegate.BeginInvoke), so it waits a little, and sends again on a new one.</summary>
        private static void Send(object message, Func<bool> seen)
        {
            // There are at most three connections, each polling up to 100 × 20 ms = 2 s. None is
            // opened when the message is already seen.
            for (var attempt = 0; attempt < 3 && !seen(); attempt++)
            {
                using (var client = new WebSocket("ws://127.0.0.1:990/"))
                {
                    client.Connect();
                    Assert.Equal(WebSocketState.Open, client.ReadyState);
                    Thread.Sleep(100);
                    client.Send(JsonConvert.SerializeObject(message));
                    for (var i = 0; i < 100 && !seen(); i++)
                        Thread.Sleep(20);
                }
            }

            Assert.True(seen());
        }

        private DocumentInfo Document(string processName, int? processId = null)
        {
            return _retreiver.GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = processId });
        }

        private ApplicationStatus? Status(string processName)
        {
            return _status.GetApplicationStatus(new ActiveProcess { ProcessName = processName }, IntPtr.Zero);
        }

        [Fact]
        public void WebMessage_IsTheDocumentOfThatProcess_ByUrlAndHost_InAnyCase()
        {
            Assert.IsType<Socket.SocketDocumentRetreiver>(_retreiver);
            Assert.IsType<Socket.SocketStatusProvider>(_status);

            // The message is sent as SockWeb and looked up as sockweb and SOCKWEB.
            Send(new { ProcessName = "SockWeb", Url = "https://example.org/a/b?c=1", Title = "A page" }, () => Document("sockweb") != null);

            var document = Document("SOCKWEB");
            // The name is the whole URL with its query, and the group is just the host.
            Assert.Equal("web", document.DocumentType);
            Assert.Equal("https://example.org/a/b?c=1", document.DocumentName);
            Assert.Equal("example.org", document.DocumentGroupName);
            Assert.Equal("A page", document.Title);
        }

        [Fact]
        public void Status_IsPrivateOnlyWhenTheMessageSaysSo()
        {
            Send(new { ProcessName = "SockPrivate", Url = "https://a.example/", IsPrivate = true }, () => Document("SockPrivate") != null);
            Send(new { ProcessName = "SockPublic", Url = "https://a.example/", IsPrivate = false }, () => Document("SockPublic") != null);
            Send(new { ProcessName = "SockUnsaid", Url = "https://a.example/" }, () => Document("SockUnsaid") != null);

            Assert.Equal(ApplicationStatus.Private, Status("sockprivate"));
            Assert.Equal(ApplicationStatus.Public, Status("SockPublic"));
            // A message without IsPrivate counts as public.
            Assert.Equal(ApplicationStatus.Public, Status("SockUnsaid"));
            // A process that sent nothing has no document, yet its status is still Public.
            Assert.Null(Document("SockSilent"));
            Assert.Equal(ApplicationStatus.Public, Status("SockSilent"));
        }

        [Fact]
        public void ProcessId_IsLookedUpBeforeTheName()
        {
            Send(new { ProcessName = "SockById", Url = "https://by-name.example/" }, () => Document("SockById") != null);
            // This message is found under another name by its id alone.
            Send(new { ProcessName = "SockById", ProcessId = 990001, Url = "https://by-id.example/" }, () => Document("other", 990001) != null);

            Assert.Equal("by-id.example", Document("SockById", 990001).DocumentGroupName);
            // An unknown id falls back to the name, which still gives the first, id-less message.
            Assert.Equal("by-name.example", Document("SockById", 990002).DocumentGroupName);
        }

        [Fact]
        public void Yandex_IsAnsweredByTheBrowserMessage()
        {
            // A message from the process "browser" answers for both Yandex names.
            Send(new { ProcessName = "browser", Url = "https://ya.example/" }, () => Document("Yandex") != null);

            Assert.Equal("ya.example", Document("Yandex").DocumentGroupName);
            Assert.Equal("ya.example", Document("YandexBrowser").DocumentGroupName);
        }

        [Fact]
        public void OtherTypes_GroupByFileName_UnlessTheMessageNamesTheDocument()
        {
            Send(new { ProcessName = "SockWord", DocumentType = "Word", Document = "C:/Docs/report.docx", Title = "report" }, () => Document("SockWord") != null);
            Send(new { ProcessName = "SockNamed", DocumentType = "Word", Document = "C:/Docs/x.docx", DocumentName = "Plan", DocumentGroup = "Work" }, () => Document("SockNamed") != null);

            var word = Document("SockWord");
            // The group is the file name of the document path.
            Assert.Equal(("Word", "C:/Docs/report.docx", "report.docx", "report"), (word.DocumentType, word.DocumentName, word.DocumentGroupName, word.Title));
            var named = Document("SockNamed");
            // Names sent in the message override the path-derived ones.
            Assert.Equal(("Plan", "Work"), (named.DocumentName, named.DocumentGroupName));
        }

        [Fact]
        public void WebMessage_WithoutAUrl_GivesNoDocument()
        {
            // The status shows when the message has arrived.
            Send(new { ProcessName = "SockNoUrl", Url = "about:blank", IsPrivate = true }, () => Status("SockNoUrl") == ApplicationStatus.Private);

            // about:blank counts as no URL, so no document is kept.
            Assert.Null(Document("SockNoUrl"));
        }
    }
}
