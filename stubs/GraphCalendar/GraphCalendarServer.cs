// Stand-in of the Microsoft Graph calendar view: GET /v1.0/me/calendarview?startDateTime=..&endDateTime=..
// on 127.0.0.1, for one bearer token, answering the events of a JSON file (an array of Graph events,
// start/end given as {dateTime, timeZone: "UTC"}) that overlap the range, by start, as {"value": [...]}.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GraphCalendar
{
    public sealed class GraphCalendarServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _eventsFile;
        private readonly string _token;

        /// <summary>Listens on the port, or on a free one when it is 0.</summary>
        public GraphCalendarServer(string eventsFile, string token, int port = 0)
        {
            _eventsFile = eventsFile;
            _token = token;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>What GRAPH_BASE_URL is set to for the plug-in to call this server.</summary>
        public string BaseUrl { get; }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private (int, string) Answer(HttpListenerRequest request)
        {
            if (!string.Equals(request.Url.AbsolutePath, "/v1.0/me/calendarview", StringComparison.OrdinalIgnoreCase))
                return (404, Error("ResourceNotFound", "Resource not found for the segment."));
            if (request.Headers["Authorization"] != "Bearer " + _token)
                return (401, Error("InvalidAuthenticationToken", "Access token is empty or invalid."));
            if (!TryParseUtc(request.QueryString["startDateTime"], out var from) || !TryParseUtc(request.QueryString["endDateTime"], out var to))
                return (400, Error("ErrorInvalidParameter", "startDateTime and endDateTime are required."));

            var events = JsonNode.Parse(File.ReadAllText(_eventsFile)).AsArray()
                .Select(e => (Event: e, Start: Utc(e["start"]), End: Utc(e["end"])))
                .Where(e => e.Start < to && e.End > from)
                .OrderBy(e => e.Start)
                .Select(e => e.Event.ToJsonString());
            // All matching events come in one body with no @odata.nextLink, unlike Graph, which
            // pages a calendar view.
            return (200, "{\"value\":[" + string.Join(",", events) + "]}");
        }

        private static DateTime Utc(JsonNode time)
        {
            TryParseUtc((string)time["dateTime"], out var utc);
            return utc;
        }

        private static bool TryParseUtc(string text, out DateTime utc)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
        }

        private static string Error(string code, string message)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
