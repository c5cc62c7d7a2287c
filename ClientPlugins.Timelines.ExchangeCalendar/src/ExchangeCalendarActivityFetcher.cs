/*
 * Turns Office 365 calendar items for a range of day numbers into timeline activities. Enumerate
 * gets a token and yields nothing if there is none. Otherwise it widens the day numbers into a
 * time window shifted by the configured day start, loads the calendar items for that window, and
 * builds one Outlook-grouped activity per overlapping item. Plugin flags read per activity decide
 * whether the folder prefix and the extra data are added, and the finished activities are yielded
 * in end-time order.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Colors;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarActivityFetcher : IActivityFetcher
{
	private readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly Office365Credentials _credentials;
	private readonly Office365CalendarService _office365CalendarService;
	private readonly IPluginDataRepository _pluginDataRepository;
	private readonly GlobalAppSettings _globalAppSettings;

	public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
		Office365CalendarService office365CalenderService, IPluginDataRepository pluginDataRepository, GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_credentials = credentials;
		_office365CalendarService = office365CalenderService;
		_pluginDataRepository = pluginDataRepository;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// Being an iterator, nothing here runs, not even the token check, until the caller starts
	/// enumerating.
	/// </summary>
	public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
	{
		var token = _credentials.GetToken();
		if (token == null)
			yield break;

		// The day numbers span from the start of the first day to the start of the day after the
		// last, with the day-start shift.
		var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShiftAsTimeSpan();
		var from = WindowsDayStartShiftHelper.AsStartDateTime(startDate, dayStartShift);
		// For startDate 5 and endDate 7, to is the shifted start of day 8, so day 7 is covered in
		// full.
		var to = WindowsDayStartShiftHelper.AsStartDateTime(endDate + 1, dayStartShift);

		// This blocks on the asynchronous fetch, so a failed fetch surfaces here as an
		// AggregateException from Result once enumeration reaches this point.
		var calendarItems = _office365CalendarService.GetActivitiesAsync(timeline,
				(int)DateTimeHelper.DateTimeToUnixTimestamp(from),
				(int)DateTimeHelper.DateTimeToUnixTimestamp(to))
			.Result
			.ToList();

		var activities = new List<Activity>(calendarItems.Count);
		foreach (var calendarItem in calendarItems)
		{
			// Keeps only items that overlap the range; an item ending exactly at its start or
			// starting exactly at its end touches it without overlapping and is dropped.
			if (calendarItem.EndTime <= from)
				continue;

			if (calendarItem.StartTime >= to)
				continue;

			// Each activity gets its own group object, all with the same colour, name and icon.
			var group = _timelineEntityFactory.Create<Group>(timeline);
			group.Color = PluginColors.Blue;
			group.Name = "Outlook";
			// ReSharper disable once StringLiteralTypo
			group.IconUrl = "icons/office365nosapce.png";

			var activity = _timelineEntityFactory.Create<Activity>(timeline);
			activity.StartTime = calendarItem.StartTime;
			activity.EndTime = calendarItem.EndTime;
			activity.Bounds = ActivityBounds.Exact;
			activity.Group = group;
			string title = calendarItem.ToString();
			var additionalData = new AdditionalData();

			if (calendarItem.Subject != null)
				additionalData.Set("Subject", PluginAdditionalDataSource.TimelinePlugin, calendarItem.Subject);
			else
			{
				// With no subject, the title replaces the item's text: room or equipment bookings
				// read "[No Subject]", every other event type "[Private]".
				title = calendarItem.EventType switch
				{
					EventType.RoomOrEquipment => "[No Subject]",
					_ => "[Private]"
				};
			}

			if (calendarItem.Folder != null)
			{
				// IgnoreFolder is read from plugin data by activity Id; when unset, the folder
				// goes in brackets before the title, e.g. "[Shared] Standup". Here the folder is
				// not stored in the additional data.
				if (!_pluginDataRepository.GetPluginData<bool>(Office365CalendarItem.PluginVersion, activity.Id, "IgnoreFolder"))
				{
					title = $"[{calendarItem.Folder}] {title}";
				}
			}

			// When this flag is set, Person, View link and the detailed entries are all left out,
			// while Program is still set to Outlook below.
			if (!_pluginDataRepository.GetPluginData<bool>(Office365CalendarItem.PluginVersion, activity.Id, "IgnoreProgramAndAdditionalData"))
			{
				additionalData.Set("Person", PluginAdditionalDataSource.TimelinePlugin, calendarItem.User);
				additionalData.Set("View link", PluginAdditionalDataSource.TimelinePlugin, calendarItem.Link);
				if (_globalAppSettings.ShowDetailedTimelineData)
				{
					additionalData.Set("OutlookEventId", PluginAdditionalDataSource.TimelinePlugin, calendarItem.UniqueId);
					additionalData.Set("OutlookChangeKey", PluginAdditionalDataSource.TimelinePlugin, calendarItem.ChangeKey);
					additionalData.Set("OutlookAttentiveParticipants", PluginAdditionalDataSource.TimelinePlugin,
						calendarItem.Participants);
					additionalData.Set("OutlookEventType", PluginAdditionalDataSource.TimelinePlugin, calendarItem.EventType);
					additionalData.Set("OutlookRecurrenceType", PluginAdditionalDataSource.TimelinePlugin, calendarItem.RecurrenceType);
				}
			}

			activity.Name = title;
			activity.Program = "Outlook";
			activity.AdditionalData = additionalData;

			activities.Add(activity);
		}

		// Every activity is built before any is yielded, and they come out in ascending end-time
		// order.
		foreach (var activity in activities.OrderBy(a => a.EndTime))
			yield return activity;
	}
}
