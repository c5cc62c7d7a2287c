/*
 * Supplies Outlook calendar events as timeline activities, one day at a time from the end date
 * back to the start date. For each day it asks OutlookCalendarImporter for events between that
 * day's shifted start and the next day's, passing factories bound to the timeline. It yields each
 * day's events with the latest end time first, so results arrive newest first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Common;
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.DayStartShift;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;

		private readonly GlobalAppSettings globalAppSettings;

		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
		{
			// Read once before the loop, so every day in this enumeration uses the same shift.
			TimeSpan dayStartShiftAsTimeSpan = globalAppSettings.GetSnapshot(null, false).GetDayStartShiftAsTimeSpan();
			// With startDate 3 and endDate 5 this visits 5, 4, 3. If startDate is after endDate,
			// nothing is yielded.
			for (int date = endDate; date >= startDate; date--)
			{
				// Throws InvalidCastException when the timeline is not an OutlookCalendarTimeline,
				// but only once the range has at least one day.
				OutlookCalendarTimeline outlookTimeline = (OutlookCalendarTimeline)timeline;
				Activity[] events = OutlookCalendarImporter.GetEvents(
					outlookTimeline.OutlookCalendars,
					outlookTimeline.UseCategories,
					() => timelineEntityFactory.Create<Group>(outlookTimeline),
					() => timelineEntityFactory.Create<Activity>(outlookTimeline),
					WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShiftAsTimeSpan),
					WindowsDayStartShiftHelper.AsStartDateTime(date + 1, dayStartShiftAsTimeSpan),
					dayStartShiftAsTimeSpan);
				// This sorts within a single day only; the descending date loop keeps the order
				// across days.
				foreach (Activity activity in events.OrderByDescending(a => a.EndTime))
				{
					yield return activity;
				}
			}
		}
	}
}
