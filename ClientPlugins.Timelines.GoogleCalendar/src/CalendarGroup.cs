/*
 * Holds one calendar's id, title, numeric colour and its converted events.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class CalendarGroup
	{
		public string Id { get; set; }

		public string Title { get; set; }

		public int Color { get; set; }

		public CalendarEvent[] CalendarEvents { get; set; }
	}
}
