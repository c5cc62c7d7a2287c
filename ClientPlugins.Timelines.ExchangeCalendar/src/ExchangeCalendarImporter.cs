/*
 * Turns calendar entries for a time range into activities for a timeline. GetEvents picks the
 * source from the timeline's stored properties. A login with an encrypted password goes to the
 * older Exchange service, and otherwise an access token goes to the Office 365 service. Either
 * result goes to a GetActivities overload, which puts the activities into one new group, drops
 * most all-day entries and clips the rest to the requested range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            // If an encrypted password is stored without a Login property, this does not fail:
            // control falls through to the access-token check below.
            if (timeline.Properties.TryGetValue("PasswordEncrypted", out var passwordEncrypted)) // Legacy only. will not exist for AAD registered functions.
            {
                if (timeline.Properties.TryGetValue("Login", out var login))
                {
                    // The password is decrypted only at call time, through the supplied delegate.
                    // The result is made into an array to match the CalendarItemType[] overload.
                    var result = ExchangeCalendarService.GetCalendarItems((string) login, decryptPassword((string) passwordEncrypted), from, to);

                    return GetActivities(getNewActivity, getNewGroup, result.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null) // Aad registered application 
            {
                // Blocks on the async call with .Result. A failure comes out wrapped in an
                // AggregateException. The service takes UTC times.
                var result = office365CalenderService.GetCalendarItems(from.ToUniversalTime(), to.ToUniversalTime(), timeline).Result;

                return GetActivities(getNewActivity, getNewGroup, result, from, to, dayStartShift);
            }

            // This is reached when there is neither a complete legacy credential pair nor an
            // access token.
            throw new Exception("Configuration error, Timeline must have either login or access token");
        }

        /// <summary>
        /// Maps Office 365 items. Every activity from one call shares the single group built here.
        /// </summary>
        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, Office365CalendarItem[] events, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            List<Activity> activities = new List<Activity>();
            var group = getNewGroup();
            group.DisplayName = "Exchange365Timeline";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "Exchange365Timeline";
            group.Color = ColorHelper.RgbValuesToColor(224, 128, 64);

            for (int i = 0; i < events.Length; i++)
            {
                var item = events[i];

                // An all-day item is kept only when its start equals the start of the range after
                // the day-start shift, so it appears only on the day it belongs to. This overload
                // compares the item's start as given, without ToLocalTime.
                if (item.isAllDay && from.GetShiftedTime(dayStartShift) != item.start.dateTime) // For now exclude all day events. They would shadow normal events
                {
                    continue;
                }

                var activity = getNewActivity(); 
                activity.SourceId = item.id;
                // For example, subject Standup, location Room 1 and categories Work and Team give
                // "Standup [Room 1] (Work, Team)". The brackets are left out for an empty
                // location, and the parentheses when there are no categories.
                activity.DisplayName = item.subject + (!string.IsNullOrEmpty(item.location.displayName) ? " [" + item.location.displayName + "]" : "") + ((item.categories != null && item.categories.Count > 0) ? " (" + string.Join(", ", item.categories) + ")" : "");
                activity.Group = group;
                // AdditionalData keeps the bare subject, without the location and category parts.
                activity.AdditionalData = item.subject;

                if (item.isAllDay)
                {
                    // All-day activities span the whole requested range and are marked inactive.
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Times are clamped into the range. With from 08:00 and to 18:00, an event
                    // from 07:30 to 09:00 becomes 08:00 to 09:00.
                    activity.StartTime = from > item.start.dateTime.ToLocalTime() ? from : item.start.dateTime.ToLocalTime();
                    activity.EndTime = to < item.end.dateTime.ToLocalTime() ? to : item.end.dateTime.ToLocalTime();
                }

                activities.Add(activity);
            }

            return activities.ToArray();
        }
        
        /// <summary>
        /// Does the same mapping for legacy Exchange items. It differs in where the id comes from,
        /// in the array-typed Categories, and in converting Start to local time for the all-day
        /// check.
        /// </summary>
        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] events, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            List<Activity> activities = new List<Activity>();

            var group = getNewGroup();
            group.DisplayName = "Exchange365Timeline";
            group.DisplayKey = group.DisplayName;
            group.SourceId = "Exchange365Timeline";
            group.Color = ColorHelper.RgbValuesToColor(224, 128, 64);

            for (int i = 0; i < events.Length; i++)
            {
                var item = events[i];

                if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime()) // For now exclude all day events. They would shadow normal events
                {
                    continue;
                }

                var activity = getNewActivity(); 
                activity.SourceId = item.ItemId.Id;
                activity.DisplayName = item.Subject + (!string.IsNullOrEmpty(item.Location) ? " [" + item.Location + "]" : "") + ((item.Categories != null && item.Categories.Length > 0) ? " (" + string.Join(", ", item.Categories) + ")" : "");
                activity.Group = group;
                activity.AdditionalData = item.Subject;

                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                    activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                }

                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}
