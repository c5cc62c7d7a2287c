/*
 * Converts a Google Calendar API Event into a flat CalendarEvent. A start without a DateTime marks
 * the event as all-day, and its date-only strings are parsed instead.
 */
using Google.Apis.Calendar.v3.Data;
using System;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class CalendarEvent
	{
		public string Id { get; set; }

		public DateTime StartTime { get; set; }

		public DateTime EndTime { get; set; }

		public string Summary { get; set; }

		public string Description { get; set; }

		public string Location { get; set; }

		public bool IsAllDay { get; set; }

		public static CalendarEvent FromGoogleEvent(Event googleEvent)
		{
			var calendarEvent = new CalendarEvent
			{
				Id = googleEvent.Id,
				Summary = googleEvent.Summary,
				Description = googleEvent.Description,
				Location = googleEvent.Location,
				IsAllDay = googleEvent.Start.DateTime == null
			};

			// All-day starts and ends are parsed from "yyyy-MM-dd" strings to midnight of that
			// day, with an unspecified DateTimeKind. Any other format makes ParseExact throw
			// FormatException. The end is checked on its own rather than through IsAllDay.
			calendarEvent.StartTime = googleEvent.Start.DateTime == null
				? DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
				: googleEvent.Start.DateTime.Value;
			calendarEvent.EndTime = googleEvent.End.DateTime == null
				? DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
				: googleEvent.End.DateTime.Value;

			return calendarEvent;
		}
	}
}
