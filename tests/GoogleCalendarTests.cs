using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShift;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;

namespace Plugins.Tests
{
    /// <summary>The calendar plug-in as the host loads it: a token stored in its folder under the timeline
    /// key (what a finished sign-in leaves), the account of GoogleCalendarAccount.json behind the stand-in.</summary>
    public class GoogleCalendarTests
    {
        private const string Type = GoogleCalendarLoaderPlugin.TimelineTypeName;
        private readonly TimelineRegistry _registry;

        public GoogleCalendarTests()
        {
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_ACCOUNT_FILE", Path.Combine(AppContext.BaseDirectory, "GoogleCalendarAccount.json"));
            // With fullPath true, the store is the base directory itself. The key matches the
            // TimelineKey set in Calendars. The token was issued now and lasts an hour.
            new FileDataStore(AppContext.BaseDirectory, true).StoreAsync("test-timeline",
                new TokenResponse { AccessToken = "test-token", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
            _registry = PluginHost.Load("ClientPlugins.Timelines.GoogleCalendar").GetInstance<TimelineRegistry>();
        }

        private Timeline Calendars(string[] calendarsToShow)
        {
            var timeline = (GoogleCalendarTimeline)_registry.TimelineFactories[Type]();
            timeline.TimelineKey = "test-timeline";
            timeline.CalendarsToShow = calendarsToShow;
            return timeline;
        }

        /// <summary>The day view of 2026-03-02 from 08:00, each timeline's answer with its exception.</summary>
        private ConcurrentDictionary<Timeline, (DayViewLoadResult Result, Exception Error)> DayView(params Timeline[] timelines)
        {
            var answers = new ConcurrentDictionary<Timeline, (DayViewLoadResult, Exception)>();
            // A callback may carry only some timelines, so the count drops by the size of each
            // result, not by one.
            var done = new CountdownEvent(timelines.Length);
            _registry.DayViewLoaders[Type].BeginLoad(timelines.ToDictionary(t => t, t => (object)null),
                new DateTime(2026, 3, 2, 8, 0, 0), new DateTime(2026, 3, 3), (results, error) =>
                {
                    foreach (var result in results)
                        answers[result.Key] = (result.Value, error);
                    done.Signal(results.Count);
                });
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
            return answers;
        }

        [Fact]
        public void Load_RegistersTheCalendarTimeline_WithItsIconBesideThePlugin()
        {
            Assert.IsType<GoogleCalendarTimeline>(_registry.TimelineFactories[Type]());
            Assert.True(_registry.TimelineTypes.ContainsKey(Type) && _registry.AddTimelineViewModelFactories.ContainsKey(Type)
                && _registry.DayViewLoaders.ContainsKey(Type) && _registry.ActivityFetchers.ContainsKey(Type));
            Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, _registry.SourceTypes[Type].Icon32Path)));
        }

        [Fact]
        public void DayView_AnswersTimedEventsClippedToTheRange_OneGroupPerCalendarInItsColour()
        {
            var timeline = Calendars(null);
            var (result, error) = DayView(timeline)[timeline];

            Assert.Null(error);
            // Review starts at 07:30 (see the fetcher) and is clipped to the range start of 08:00.
            // Late is cut at 00:00, the range end. The colour is written as six hex digits.
            Assert.Equal(new[]
            {
                "review 08:00-08:30 Work ac725e",
                "late 23:00-00:00 Work ac725e",
                "dentist 17:00-18:00 Home 4986e7"
            }, result.Activities.Select(a => $"{a.SourceId} {a.StartTime:HH:mm}-{a.EndTime:HH:mm} {a.Group.DisplayName} {a.Group.Color:x6}"));
            // The display name differs from the source id, and the additional data holds its own
            // text.
            Assert.Equal("Dentist", result.Activities[2].DisplayName);
            Assert.Equal("Check-up", result.Activities[2].AdditionalData.ToString());
        }

        [Fact]
        public void DayView_ShowsTheChosenCalendars_AndReportsAnotherTimelineTypeAsAFailedLoad()
        {
            var home = Calendars(new[] { "home" });
            // An empty list shows no calendar, whereas null (see the test above) shows them all.
            var none = Calendars(new string[0]);
            // A timeline of another type fails its cast. Only that timeline gets the error, and
            // the others are still answered.
            var other = new Timeline(new TimelineType(null, "Other", () => "Other"), "Other", "Task", t => "Other");

            var answers = DayView(other, home, none);

            Assert.Equal(new[] { "dentist" }, answers[home].Result.Activities.Select(a => a.SourceId));
            Assert.Empty(answers[none].Result.Activities);
            Assert.Null(answers[other].Result);
            Assert.IsType<InvalidCastException>(answers[other].Error);
        }

        [Fact]
        public void Fetcher_AnswersDayByDay_NewestDayFirst_LatestEndFirstWithinADay()
        {
            // The days run from 03-01 to 03-03, both inclusive.
            var activities = _registry.ActivityFetchers[Type].Enumerate(Calendars(null),
                WindowsDayStartShiftHelper.ToDayNumber(new DateTime(2026, 3, 1)), WindowsDayStartShiftHelper.ToDayNumber(new DateTime(2026, 3, 3)), null, false);

            // Late runs past midnight, so it is answered for both days, starting at 00:00 on the
            // second. Review keeps its 07:30 start, unlike in the day view.
            Assert.Equal(new[] { "late 03-03 00:00", "late 03-02 23:00", "dentist 03-02 17:00", "review 03-02 07:30", "planning 03-01 10:00" },
                activities.Select(a => $"{a.SourceId} {a.StartTime:MM-dd HH:mm}"));
        }
    }
}
