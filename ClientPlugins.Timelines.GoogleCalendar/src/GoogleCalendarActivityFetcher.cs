using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter importer;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.importer = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            bool matchAdditionalData)
        {
            // The day-start offset is read once per enumeration and applied to every day.
            var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShiftAsTimeSpan();
            // Walks days from endDate down to startDate so newer days are yielded first; if
            // startDate is after endDate nothing is returned.
            for (var day = endDate; day >= startDate; day--)
            {
                var currentStartDateTime = WindowsDayStartShiftHelper.AsStartDateTime(day, dayStartShift);
                // A day runs from its own shifted start to the next day's shifted start, so
                // consecutive windows meet without gap or overlap.
                var currentEndDateTime =
                    WindowsDayStartShiftHelper.AsStartDateTime(day + 1, dayStartShift);
                // Events are sorted only within one day, latest end first; the sequence is lazy,
                // so each day is fetched only when enumeration reaches it.
                foreach (var activity in importer.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey,
                             () => timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(timeline),
                             () => timelineEntityFactory.Create<Activity>(timeline),
                             ((GoogleCalendarTimeline)timeline).CalendarsToShow,
                             currentStartDateTime, currentEndDateTime).OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
