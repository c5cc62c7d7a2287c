/*
 * Keeps one timeline's Outlook settings in the base class's property bag: the chosen calendars and
 * whether activities are grouped by category.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            // A missing value is replaced by an empty list that is written back, so later reads
            // return the same list and edits to it persist.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendar") ?? (OutlookCalendars = new List<OutlookCalendar>());
            set => Properties["OutlookCalendar"] = value;
        }

        public bool UseCategories
        {
            // Defaults to true, and the default is stored on first read.
            get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = true); 
            set => Properties["UseCategories"] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) 
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }

    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        /// <summary>
        /// Null makes the importer read the default calendar folder.
        /// </summary>
        public string OutlookCalendarId { get; set; }
    }
}
