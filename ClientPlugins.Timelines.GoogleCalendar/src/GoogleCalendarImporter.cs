/*
 * Turns Google Calendar events into groups and activities for a time range. GetEvents fetches the
 * events of the given calendars for a timeline key and makes one group per returned calendar,
 * carrying its title, color and id. It maps that calendar's timed events that overlap the range to
 * activities in that group, clipped to the range. Groups and activities come from caller-supplied
 * factories, so this class only fills in their contents.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;
        private readonly GlobalAppSettings _globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            _googleCalendarService = googleCalendarService;
            _globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity,
            string[] calendarIds, DateTime from, DateTime to)
        {
            // Blocks the calling thread on Result until the service task completes. A failed task
            // surfaces here as an exception, which the day-view loader catches per timeline.
            return _googleCalendarService.GetCalendarEvents(timelineKey, from, to,calendarIds).Result.SelectMany(
                calendar =>
                {
                    // A new group is made for every returned calendar, even one with no matching
                    // events, and all of that calendar's activities share it.
                    var group = createGroup();
                    group.DisplayName = calendar.Title;
                    group.DisplayKey = group.DisplayName;
                    group.Color = calendar.Color;
                    group.SourceId = calendar.Id;

                    // The day start shift comes from a fresh settings snapshot read once per
                    // calendar. It is used only in the overlap test, not in the clipping below.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
                    
                    // All-day events are skipped; a timed event is kept when it overlaps the
                    // range, and is clipped to it below.
                    return calendar.CalendarEvents.Where(a =>
                        a.IsAllDay == false &&
                        DateTimeHelper.FromUnshiftedDateTime(a.StartTime) < to.AsStartDate(dayStartShift) &&
                        DateTimeHelper.FromUnshiftedDateTime(a.EndTime) > from.AsStartDate(dayStartShift)).Select(a =>
                    {
                        var activity = createActivity();
                        activity.Group = group;
                        activity.DisplayName = a.Summary;
                        activity.AdditionalData = a.Description;
                        if (a.IsAllDay)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                        }
                        else
                        {
                            // Clips to the requested range. With from 09:00, to 17:00 and an event
                            // from 08:00 to 10:00, the activity runs from 09:00 to 10:00.
                            activity.StartTime = from > a.StartTime ? from : a.StartTime;
                            activity.EndTime = to < a.EndTime ? to : a.EndTime;
                        }

                        // The event id is kept as SourceId, which ties the activity back to the
                        // calendar event it came from.
                        activity.SourceId = a.Id;

                        activity.IsActive = true;

                        return activity;
                    });
                }).ToArray();
        }
    }
}
