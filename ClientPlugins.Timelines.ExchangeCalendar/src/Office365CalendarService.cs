/*
 * Fetches calendar items for a time range from the Microsoft Graph calendar view, making sure an
 * access token is valid first. Both entry points go through GetCalendarItems, which calls
 * EnsureAccessTokenSet before it builds the request. When the token has expired, the shared
 * credentials object is renewed through the authentication object. The new token is then written
 * onto a clone of the timeline and saved through the message client. The bearer header is read
 * from those shared credentials after any renewal.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using Finkit.ManicTime.Client.Timelines.Messaging;
    using Finkit.ManicTime.Shared.Json;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net;
    using System.Threading.Tasks;

    public class Office365CalendarService
    {
        private readonly Office365Authentication auth;
        private readonly Office365Credentials globCredentials;

        private readonly TimelinesMessageClient timelinesMessageClient;

        public Office365CalendarService(
                Office365Credentials globCredentials,
                Office365Authentication authentication,
                TimelinesMessageClient timelinesMessageClient)
        {
            this.globCredentials = globCredentials;
            this.auth = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
        }

        /// <summary>
        /// The calendar items between the Unix times, with the timeline that keeps a renewed token.
        /// </summary>
        public Task<Office365CalendarItem[]> GetActivitiesAsync(Finkit.ManicTime.Plugins.Timelines.Timeline timeline, int from, int to)
        {
            // Unix seconds become UTC DateTimes, which the Z suffix in the URL requires. The cast
            // throws if the timeline is not an ExchangeCalendarTimeline.
            return this.GetCalendarItems(
                    DateTimeOffset.FromUnixTimeSeconds(from).UtcDateTime,
                    DateTimeOffset.FromUnixTimeSeconds(to).UtcDateTime,
                    (ExchangeCalendarTimeline)timeline);
        }

        public async Task<Office365CalendarItem[]> GetCalendarItems(
                DateTime from,
                DateTime to,
                ExchangeCalendarTimeline? timeline = null)
        {
            // This must run before the headers are set, since the Authorization header reads the
            // token that this call may renew.
            await this.EnsureAccessTokenSet(timeline).ConfigureAwait(false);

            // A new client is created for each call and disposed when the method returns.
            using var client = new HttpClient();

            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.globCredentials.AccessToken);
            client.DefaultRequestHeaders.Add("X-AnchorMailbox", "me");

            // The "s" format has no offset, and the appended Z marks it as UTC. Callers must pass
            // UTC times, or the range shifts by the local offset. GRAPH_BASE_URL, when set, replaces
            // the service's address.
            var url =
                    $"{Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? "https://graph.microsoft.com"}/v1.0/me/calendarview?startDateTime={from:s}Z&" +
                    $"endDateTime={to:s}Z&$orderby=start/dateTime";

            var response = await client.GetAsync(url).ConfigureAwait(false);

            string? content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // On a non-success status, the status and the response body go into the exception
            // message, and nothing is parsed.
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception($"{response.StatusCode}: {content}");
            }

            // The body is read as an object whose "value" array holds the items. That array is
            // turned back into text and then deserialized with the shared settings. The cast
            // throws if the root is not a JSON object.
            var contentObj = JToken.Parse(content!);
            var contentStr = ((JObject)contentObj)["value"]!.ToString();
            var items = JsonConvert.DeserializeObject<Office365CalendarItem[]>(contentStr, JsonSettings.Default);

            return items!;
        }

        private async Task EnsureAccessTokenSet(ExchangeCalendarTimeline? timeline)
        {
            // With a zero margin, a token is reused up to its exact expiry: ValidUntil equal to
            // the current UTC time still passes the check.
            var allowedTimeSpan = TimeSpan.FromMinutes(0);

            if (this.globCredentials.ValidUntil >= DateTime.UtcNow.Add(allowedTimeSpan))
            {
                return;
            }

            // With no token cache there is nothing to refresh silently, so full authentication
            // runs instead.
            if (this.globCredentials.SerializedTokenCache == null)
            {
                await this.auth.AuthenticateAsync().ConfigureAwait(false);
            }
            else
            {
                await this.auth.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);
            }

            // Calls without a timeline keep the renewed credentials only in the shared credentials
            // object.
            if (timeline != null)
            {
                this.SaveCredentialsInTimeline(timeline);
            }
        }

        private void SaveCredentialsInTimeline(ExchangeCalendarTimeline timeline)
        {
            ExchangeCalendarTimeline timelineClone = (ExchangeCalendarTimeline)timeline.Clone();
            timelineClone.AccessToken = this.globCredentials.AccessToken;
            timelineClone.ValidUntilUtc = this.globCredentials.ValidUntil.Iso8601Formatted();
            // The cache bytes are widened one by one into an int array for the timeline.
            timelineClone.SerializedTokenCache = this.globCredentials.SerializedTokenCache.Select(p => (int)p).ToArray();
            timelineClone.SerializedTokenCacheFormat = this.globCredentials.SerializedTokenCacheFormat;
            // The save call is awaited synchronously through Result, and its returned timestamp is
            // copied onto the clone.
            var savedTimeline = this.timelinesMessageClient.SaveTimeline(timelineClone, default).Result;
            timelineClone.Timestamp = savedTimeline.Timestamp;
        }
    }
}
