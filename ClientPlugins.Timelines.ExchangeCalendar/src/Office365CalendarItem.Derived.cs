using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public enum EventType
    {
        Appointment,
        Meeting,
        RoomOrEquipment
    }

    /// <summary>
    /// What the day view and the fetcher read, derived from the fields the service's JSON fills.
    /// None of these is read from or written to JSON.
    /// </summary>
    public partial class Office365CalendarItem
    {
        /// <summary>
        /// The name under which the host keeps this plug-in's per-activity settings.
        /// </summary>
        public const string PluginVersion = ExchangeCalendarLoaderPluginConstants.TimelineTypeName + "/1";

        /// <summary>
        /// The request asks for UTC, so start and end are UTC times; these are local times.
        /// </summary>
        [JsonIgnore] public DateTime StartTime => start.dateTime.ToLocalTime();

        [JsonIgnore] public DateTime EndTime => end.dateTime.ToLocalTime();

        [JsonIgnore] public string Subject => subject;

        /// <summary>
        /// A room or equipment booking has a resource among its attendees; a meeting has other
        /// attendees, an appointment none.
        /// </summary>
        [JsonIgnore] public EventType EventType =>
            Attendees.Any(a => (string)a["type"] == "resource") ? EventType.RoomOrEquipment
            : Attendees.Any() ? EventType.Meeting : EventType.Appointment;

        /// <summary>
        /// The calendar folder's name; items of the user's own calendar view have none.
        /// </summary>
        [JsonIgnore] public string Folder => null;

        [JsonIgnore] public string User => organizer?.emailAddress?.name ?? organizer?.emailAddress?.address;

        [JsonIgnore] public string Link => webLink;

        [JsonIgnore] public string UniqueId => id;

        [JsonIgnore] public string ChangeKey => changeKey;

        [JsonIgnore] public string Participants =>
            string.Join(", ", Attendees.Select(a => (string)a["emailAddress"]?["name"] ?? (string)a["emailAddress"]?["address"]));

        /// <summary>
        /// singleInstance, occurrence, exception or seriesMaster.
        /// </summary>
        [JsonIgnore] public string RecurrenceType => type;

        private IEnumerable<JObject> Attendees => attendees?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

        public override string ToString()
        {
            return subject;
        }
    }
}
