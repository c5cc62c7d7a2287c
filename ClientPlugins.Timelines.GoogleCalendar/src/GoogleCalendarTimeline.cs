/*
 * Defines a timeline type that keeps its group color and its list of calendars to show in the base
 * timeline's property bag, under fixed string keys.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>
        /// The source parameters key the wizard creates a new timeline of this type with.
        /// </summary>
        public const string SourceParametersKeyGuid = "57290ac2-59f7-4a5a-a149-9f8c6fa113cc";

        /// <summary>
        /// The getter and setter must use the same "GroupColor" key. If you rename only one, the
        /// getter can no longer find the value the setter stored.
        /// </summary>
        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>("GroupColor");
            set => Properties["GroupColor"] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            set => Properties["CalendarsToShow"] = value;
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            :
            base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
