using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Day-view loader that reads each requested timeline's calendars on a worker thread and
    /// reports every timeline through its own callback.
    /// </summary>
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                // Each timeline gets its own try block, so a failing read is reported for that
                // timeline only, with a null result plus the exception.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                    try
                    {
                        var outlookTimeline = (OutlookCalendarTimeline) timeline;
                        var events = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
                            () => _timelineEntityFactory.Create<Group>(timeline),
                            () => _timelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime, toLocalTime, _globalAppSettings.GetSnapshot(null, false).GetDayStartShiftAsTimeSpan());
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> {[timeline] = new DayViewLoadResult(events, new Folder[] {}, null)}, null);
                    }
                    catch (Exception exception)
                    {
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> {[timeline] = null}, exception);
                    }
            });
        }
    }
}
