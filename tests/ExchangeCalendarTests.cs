using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel.Security;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Plugins;
using GraphCalendar;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Plugins.Tests
{
    public class ExchangeCalendarTests
    {
        private const string Plugin = "ClientPlugins.Timelines.ExchangeCalendar";
        private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
        private static readonly DateTime Day = new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Local);

        private record Item(string Subject, DateTime Start, DateTime End, bool AllDay = false, string Location = null, string[] Categories = null, string Attendee = null);

        // For the day view and the fetcher; a null subject is a private item or a booking.
        private static readonly Item[] Meetings =
        {
            new(null, Day.AddHours(1), Day.AddHours(1.5), Attendee: "resource"),
            new("Standup", Day.AddHours(9), Day.AddHours(9.5), Attendee: "required"),
            new(null, Day.AddHours(23), Day.AddHours(25)),
            new("Review", Day.AddHours(25.5), Day.AddHours(27)),
            new("Later", Day.AddHours(33), Day.AddHours(34)),
        };

        // For the importer, on the range of Day.
        private static readonly Item[] Agenda =
        {
            new("Offsite", Day, Day.AddDays(1), AllDay: true),
            new("Trip", Day.AddDays(-1), Day.AddDays(1), AllDay: true),
            new("Sync", Day.AddHours(-1), Day.AddHours(1), Location: "Room 4", Categories: new[] { "Team", "Ops" }),
            new("Plan", Day.AddHours(10), Day.AddHours(11)),
            new("Later", Day.AddDays(2), Day.AddDays(2).AddHours(1)),
        };

        [Fact]
        public void DayView_AnswersTheMeetingsOfTheRange_WithAStoredToken_AndNoResultWithoutOrOnAFailure()
        {
            var container = PluginHost.Load(Plugin);
            var loader = container.GetInstance<TimelineRegistry>().DayViewLoaders[TypeName];
            var timelines = new[] { NewTimeline(container), NewTimeline(container) };

            // Loaded before any sign-in: each timeline still gets an entry, and its result is
            // null.
            var unsigned = LoadDay(loader, timelines);
            Assert.Equal(2, unsigned.Count);
            Assert.All(unsigned.Values, Assert.Null);

            using var graph = SignIn(container, timelines[0], Meetings);
            var activities = LoadDay(loader, timelines[0])[timelines[0]].Activities;
            // The 01:00 item has a null subject and a resource attendee, so it reads [No Subject].
            // The 23:00 item has neither, so it reads [Private]. Review starts at 01:30 the next
            // day, after the range.
            Assert.Equal(new[] { "[No Subject]", "Standup", "[Private]" }, activities.Select(a => a.Name));
            Assert.Equal(new[] { Day.AddHours(1), Day.AddHours(9), Day.AddHours(23) }, activities.Select(a => a.StartTime));
            // The end is not clipped to the range: it stays at 01:00 the next day.
            Assert.Equal(Day.AddHours(25), activities[2].EndTime);
            // Person is the organizer, and the link is the webLink built from the item's index, 1.
            Assert.Equal("Subject=Standup; Person=Ann; View link=https://calendar/1", activities[1].AdditionalData.ToString());

            // The service unreachable: the timeline is answered with no result and the failure.
            graph.Dispose();
            var failed = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
            loader.BeginLoad(new Dictionary<Timeline, object> { [timelines[0]] = null }, Day, Day.AddDays(1), (results, error) => failed.SetResult((results[timelines[0]], error)));
            // The wait is bounded so that a loader that never calls back fails the test.
            Assert.True(failed.Task.Wait(TimeSpan.FromSeconds(20)));
            Assert.Null(failed.Task.Result.Item1);
            Assert.NotNull(failed.Task.Result.Item2);
        }

        [Fact]
        public void Fetcher_AnswersTheMeetingsOverlappingTheShiftedDays_ByEndTime()
        {
            var container = PluginHost.Load(Plugin);
            // Days now start at 02:00, so Day runs to 02:00 the next day. The 01:00–01:30 item
            // belongs to the day before. Review (01:30–03:00 next day) overlaps the range, and
            // Later (09:00 next day) does not.
            container.GetInstance<GlobalAppSettings>().DayStartShift = TimeSpan.FromHours(2);
            var timeline = NewTimeline(container);
            using var graph = SignIn(container, timeline, Meetings);

            var day = WindowsDayStartShiftHelper.ToDayNumber(Day);
            var activities = container.GetInstance<TimelineRegistry>().ActivityFetchers[TypeName].Enumerate(timeline, day, day, null, false);
            // The order is by ascending end: 09:30, then 01:00 and 03:00 the next day.
            Assert.Equal(new[] { "Standup", "[Private]", "Review" }, activities.Select(a => a.Name));
        }

        [Fact]
        public void Importer_LegacyLogin_MapsTheMailboxItems_AndReportsAWrongPassword()
        {
            var container = PluginHost.Load(Plugin);
            var timeline = NewTimeline(container);
            timeline.Properties["Login"] = "ann";
            timeline.Properties["PasswordEncrypted"] = "sealed:secret";
            var mailbox = Path.Combine(Path.GetTempPath(), "exchange-mailbox.json");
            File.WriteAllText(mailbox, new JObject
            {
                ["user"] = "ann",
                ["password"] = "secret",
                ["items"] = new JArray(Agenda.Select((i, n) => new JObject
                {
                    ["ItemId"] = new JObject { ["Id"] = $"e{n}" }, ["Subject"] = i.Subject, ["Location"] = i.Location,
                    ["Categories"] = new JArray(i.Categories ?? new string[0]), ["IsAllDayEvent"] = i.AllDay,
                    ["Start"] = i.Start.ToUniversalTime(), ["End"] = i.End.ToUniversalTime(),
                }))
            }.ToString());
            // The legacy login is pointed at this mailbox file.
            Environment.SetEnvironmentVariable("EXCHANGE_WS_MAILBOX", mailbox);

            // Stripping the prefix from "sealed:secret" gives "secret", the password the mailbox
            // file holds.
            AssertAgenda(Import(container, timeline, p => p.Substring("sealed:".Length)));
            // A wrong password surfaces as the security exception; it is not swallowed.
            Assert.Throws<MessageSecurityException>(() => Import(container, timeline, p => "wrong"));
        }

        [Fact]
        public void Importer_Token_MapsTheGraphEvents_AndNeitherLoginNorTokenIsAConfigurationError()
        {
            var container = PluginHost.Load(Plugin);
            var timeline = NewTimeline(container);
            using (SignIn(container, timeline, Agenda))
                AssertAgenda(Import(container, timeline, null));

            // A new timeline has neither Login nor token.
            var error = Assert.Throws<Exception>(() => Import(container, NewTimeline(container), null));
            Assert.StartsWith("Configuration error", error.Message);
        }

        /// <summary>The all-day rule, clamping to the range, location and categories in the name.</summary>
        private static void AssertAgenda(Activity[] activities)
        {
            // Trip is all-day but starts the day before, and it is absent. Sync is timed and
            // starts an hour early, and it is clamped to 00:00. Later lies outside the range. The
            // import order is not asserted, hence the ordinal sort.
            Assert.Equal(new[]
            {
                "2026-03-02 00:00 - 2026-03-02 01:00 Sync [Room 4] (Team, Ops) []",
                "2026-03-02 00:00 - 2026-03-03 00:00 Offsite [] (inactive)",
                "2026-03-02 10:00 - 2026-03-02 11:00 Plan []",
            }, activities.Select(a => a.ToString().Replace("Exchange365Timeline", "")).OrderBy(a => a, StringComparer.Ordinal));
        }

        private static Activity[] Import(ServiceContainer container, ExchangeCalendarTimeline timeline, Func<string, string> decrypt)
        {
            return ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), Day, Day.AddDays(1),
                container.GetInstance<Office365CalendarService>(), decrypt, TimeSpan.Zero);
        }

        private static ExchangeCalendarTimeline NewTimeline(ServiceContainer container)
        {
            // The type name also serves as the source parameters key.
            return (ExchangeCalendarTimeline)container.GetInstance<ITimelineFactory>().Create(TypeName, TypeName);
        }

        private static Dictionary<Timeline, DayViewLoadResult> LoadDay(IDayViewLoader loader, params Timeline[] timelines)
        {
            var done = new TaskCompletionSource<Dictionary<Timeline, DayViewLoadResult>>();
            // SetResult throws on a second call, so this expects one callback that carries every
            // timeline.
            loader.BeginLoad(timelines.ToDictionary(t => t, t => (object)null), Day, Day.AddDays(1), (results, _) => done.SetResult(results));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)));
            return done.Task.Result;
        }

        /// <summary>A stored token, loaded into the shared credentials as the wizard's edit page does,
        /// and the Graph stand-in serving the items for it.</summary>
        private static GraphCalendarServer SignIn(ServiceContainer container, ExchangeCalendarTimeline timeline, Item[] items)
        {
            // The token is valid for another hour, with an empty token cache.
            timeline.AccessToken = "stored-token";
            timeline.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(1).Iso8601Formatted();
            timeline.SerializedTokenCache = new int[0];
            container.GetInstance<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);

            var events = Path.Combine(Path.GetTempPath(), "exchange-events.json");
            File.WriteAllText(events, new JArray(items.Select((i, n) => new JObject
            {
                ["id"] = $"g{n}", ["subject"] = i.Subject, ["isAllDay"] = i.AllDay, ["webLink"] = $"https://calendar/{n}",
                // An all-day event's times are dates, whatever the time zone.
                ["start"] = GraphTime(i.AllDay ? i.Start : i.Start.ToUniversalTime()), ["end"] = GraphTime(i.AllDay ? i.End : i.End.ToUniversalTime()),
                ["location"] = new JObject { ["displayName"] = i.Location ?? "" }, ["categories"] = new JArray(i.Categories ?? new string[0]),
                ["organizer"] = new JObject { ["emailAddress"] = new JObject { ["name"] = "Ann" } },
                ["attendees"] = i.Attendee == null ? new JArray() : new JArray(new JObject { ["type"] = i.Attendee, ["emailAddress"] = new JObject { ["name"] = "Room 4" } }),
            })).ToString());
            var server = new GraphCalendarServer(events, "stored-token");
            Environment.SetEnvironmentVariable("GRAPH_BASE_URL", server.BaseUrl);
            return server;
        }

        private static JObject GraphTime(DateTime time)
        {
            // There are seven fraction digits and the zone is UTC. A timed item's converted time
            // is therefore read as is, while an all-day item's local date passes through as
            // written.
            return new JObject { ["dateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), ["timeZone"] = "UTC" };
        }
    }
}
