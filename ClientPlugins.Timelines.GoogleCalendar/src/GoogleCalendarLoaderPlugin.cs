/*
 * Registers the Google Calendar timeline with the host when the plugin is constructed. A single
 * GoogleCalendarService rooted at the plugin's content directory and the importer go into the
 * service registry first, ahead of the Build calls. After that, the timeline type, its timeline
 * and entity factories, the day view loader, the add-timeline view model factory, the source type
 * and the activity fetcher are all registered under the same TimelineTypeName key.
 */
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
	public class GoogleCalendarLoaderPlugin
	{
	    /// <summary>
	    /// Translation key, resolved through the translator whenever the timeline type's name is
	    /// requested.
	    /// </summary>
	    private const string PluginName = "ManicTime.Plugin.GoogleCalendar.Name";

        /// <summary>
        /// Holds the same string as TimelineTypeName, but every registration uses TimelineTypeName;
        /// this constant's name serves only, via nameof, to build the source type's translation
        /// key.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        public GoogleCalendarLoaderPlugin(IServiceLocator serviceLocator,
                                          ITranslator translator,
                                          ITimelineTypeRegistry timelineTypeRegistry,
                                          ISourceTypeRegistry sourceTypeRegistry,
                                          IObjectBuilder objectBuilder,
                                          PluginContext pluginContext,
                                          IServiceRegistry serviceRegistry)
		{
			GoogleCalendarService googleCalendarService = new GoogleCalendarService(pluginContext.ContentDir);
			serviceRegistry.RegisterInstance(googleCalendarService);
			serviceRegistry.RegisterInstance<GoogleCalendarImporter>();

			GoogleCalendarDayViewLoader dayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

			// WithAllowMultipleInstances(false) limits users to one timeline of this type.
			TimelineType timelineType = new TimelineType(pluginContext.Spec,
				TimelineTypeName,
				() => translator.GetTranslation(PluginName))
				.WithAllowMultipleInstances(false);

			timelineTypeRegistry.RegisterTimeline(timelineType);

			// Each call builds a new timeline that shares the timelineType instance above and is
			// named by the type's default display name.
			timelineTypeRegistry.RegisterTimelineFactory(
				TimelineTypeName,
				() => new GoogleCalendarTimeline(timelineType,
				TimelineTypeName,
				"Task",
				t => t.TimelineType.GetDefaultDisplayName()));

			timelineTypeRegistry.RegisterTimelineEntityFactory(
				TimelineTypeName,
				() => new SingleGroupActivity());

			sourceTypeRegistry.RegisterDayViewLoader(
				TimelineTypeName,
				dayViewLoader);

			// Passed as a method group, so each call asks the service locator for the view model.
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
				TimelineTypeName,
				serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>);

			sourceTypeRegistry.RegisterSourceType(
				new SourceType(
				TimelineTypeName,
				() => translator.GetTranslation(nameof(GoogleCalendarLoaderPlugin) + "." + nameof(SourceTypeName)),
				isMultiSource: false)
				.WithHelpTopic(WebTopics.HelpAddGoogleTimeline)
				.WithIcon32Path("Activity_Import_Google.png")
				.WithGetDescription(() => translator.GetTranslation(nameof(GoogleCalendarLoaderPlugin) + ".CalendarEventDescription")));

			sourceTypeRegistry.RegisterActivityFetcher(
				TimelineTypeName,
				objectBuilder.Build<GoogleCalendarActivityFetcher>());
		}
	}
}
