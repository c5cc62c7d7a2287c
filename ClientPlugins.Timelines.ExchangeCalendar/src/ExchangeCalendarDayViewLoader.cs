/*
 * Loads Office 365 calendar items as day-view activities for several timelines at once, off the
 * calling thread. BeginLoad queues a work item that gets a token, fetches each timeline's items
 * for the given local-time window, and turns each item into an Outlook-grouped activity whose
 * title and extra data depend on per-activity plugin flags. The results, keyed by timeline, go to
 * onLoadComplete together with any fetch error. The window is used as given, with no day-start
 * shift, overlap filter or sorting.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Colors;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly Office365Credentials _credentials;
		private readonly Office365CalendarService _office365CalendarService;
		private readonly IPluginDataRepository _pluginDataRepository;
		private readonly GlobalAppSettings _globalAppSettings;

		public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
			Office365CalendarService office365CalenderService, IPluginDataRepository pluginDataRepository, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_credentials = credentials;
			_office365CalendarService = office365CalenderService;
			_pluginDataRepository = pluginDataRepository;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Returns at once; onLoadComplete is called once from the queued work, with a dictionary
		/// holding a key for every timeline passed in.
		/// </summary>
		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				var token = _credentials.GetToken();
				if (token == null)
				{
					// Without a token, every timeline maps to a null result and no error is
					// reported.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), null);
				}
				else
				{
					// This variable is shared by all timelines below. They are fetched one after
					// another, so if several fail only the last exception reaches onLoadComplete,
					// while the successful ones still get their results.
					Exception error = null;
					var result = timelinesWithTimestamps.Keys.ToDictionary(a => a, t =>
					{
						var activitiesTask = _office365CalendarService.GetActivitiesAsync(t,
							(int)DateTimeHelper.DateTimeToUnixTimestamp(fromLocalTime),
							(int)DateTimeHelper.DateTimeToUnixTimestamp(toLocalTime));
						// A failed fetch answers this timeline with no result and hands its
						// exception to onLoadComplete.
						try
						{
							// Wait rethrows a faulted fetch wrapped in an AggregateException, and
							// that wrapper is what gets stored.
							activitiesTask.Wait();
						}
						catch (Exception exception)
						{
							error = exception;
							return null;
						}
						var calendarItems = activitiesTask.Result.ToList();
						var activities = new List<Activity>(calendarItems.Count);
						foreach (var calendarItem in calendarItems)
						{
							// A fresh group is made for each activity, always blue, named Outlook,
							// with the same icon.
							var group = _timelineEntityFactory.Create<Group>(t);
							group.Color = PluginColors.Blue;
							group.Name = "Outlook";
							// ReSharper disable once StringLiteralTypo
							group.IconUrl = "icons/office365nosapce.png";

							var activity = _timelineEntityFactory.Create<Activity>(t);
							activity.StartTime = calendarItem.StartTime;
							activity.EndTime = calendarItem.EndTime;
							activity.Bounds = ActivityBounds.Exact;
							activity.Group = group;
							var title = calendarItem.ToString();
							var additionalData = new AdditionalData();

							if (calendarItem.Subject != null)
								additionalData.Set("Subject", PluginAdditionalDataSource.TimelinePlugin, calendarItem.Subject);
							else
							{
								// A missing subject swaps the item's text for "[No Subject]" on
								// room or equipment bookings and "[Private]" on any other type.
								title = calendarItem.EventType switch
								{
									EventType.RoomOrEquipment => "[No Subject]",
									_ => "[Private]"
								};
							}
							// Here the flag is checked first. An unflagged item with a folder both
							// records it under "Folder" and prefixes it, so "Review" in folder
							// "Team" becomes "[Team] Review".
							if (!_pluginDataRepository.GetPluginData<bool>(Office365CalendarItem.PluginVersion, activity.Id, "IgnoreFolder"))
							{
								if (calendarItem.Folder != null)
								{
									additionalData.Set("Folder", PluginAdditionalDataSource.TimelinePlugin, calendarItem.Folder);
									title = $"[{calendarItem.Folder}] {title}";
								}
							}

							// A set flag leaves out the person, link and detailed entries, though
							// Program is still set to Outlook.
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
									additionalData.Set("OutlookRecurrenceType", PluginAdditionalDataSource.TimelinePlugin,
										calendarItem.RecurrenceType);
								}
							}

							activity.Name = title;
							activity.Program = "Outlook";
							activity.AdditionalData = additionalData;
							activities.Add(activity);
						}

						// Each timeline's result carries its activities in the order the service
						// returned them, an empty folder list, and null as the last argument.
						return new DayViewLoadResult(activities.ToArray(), new Folder[0], null);
					});

					onLoadComplete(result, error);
				}
			});
		}
	}
}
