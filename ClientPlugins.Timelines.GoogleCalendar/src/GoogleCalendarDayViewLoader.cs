/*
 * Loads Google Calendar activities for day-view timelines on a queued background work item and
 * hands results back through the completion callback one timeline at a time. Each timeline is cast
 * to GoogleCalendarTimeline. Its key and calendar list go with the requested range to
 * GoogleCalendarImporter.GetEvents, along with factories that create groups and activities bound
 * to that timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        /// <summary>
        /// The callback can fire once per timeline, each time with a one-entry dictionary, so
        /// callers must merge results as they arrive rather than wait for one call covering every
        /// timeline. The dictionary's values are not read here.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                        try
                        {
                            onLoadComplete(new[] {timeline}.ToDictionary(a => a, a =>
                            {
                                // A timeline that is not a GoogleCalendarTimeline fails this cast,
                                // and that failure is handled by the per-timeline catch below.
                                var events = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline) a).TimelineKey, () =>
                                    _timelineEntityFactory.Create<Group>(a),
                                    () => _timelineEntityFactory.Create<Activity>(a),
                                    ((GoogleCalendarTimeline) a).CalendarsToShow,
                                    fromLocalTime, toLocalTime);
                                    // No folders are returned, and the third result argument is
                                    // left null.
                                    return new DayViewLoadResult(events, new Folder[] {}, null);
                            }), null);
                        }
                        catch (Exception exception)
                        {
                            // Reports only this timeline, with a null result and the exception,
                            // then the loop goes on to the next timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), exception);
                        }
                }
                catch (Exception exception)
                {
                    // Reached if the loop itself or a per-timeline error report throws. It reports
                    // every requested timeline with a null result and the same exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), exception);
                }

            });
        }
    }
}
