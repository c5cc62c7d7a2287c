/*
 * Registers the Exchange calendar timeline with the plugin host and defines the timeline class
 * that holds its settings. The plugin constructor does all the registration: the Office 365
 * services, a timeline type with factories for timeline and activity objects, and a source type.
 * It also registers the wizard, the day-view loader and the activity fetcher, all under one
 * type-name key. ExchangeCalendarTimeline keeps each setting in the inherited Properties
 * dictionary, where the importer also reads the legacy login values.
 */
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarLoaderPlugin
    {
        private readonly ITranslator translator;

        private const string PluginName = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarLoaderPlugin(IServiceLocator serviceLocator,
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, PluginContext pluginContext, IServiceRegistry serviceRegistry)
        {
            this.translator = translator;

            // Office365CalendarService is the type that GetEvents takes as its service argument.
            serviceRegistry.RegisterInstance<Office365Authentication>();
            serviceRegistry.RegisterInstance<Office365Credentials>();
            serviceRegistry.RegisterInstance<Office365CalendarService>();

            // The display name is passed as a delegate, so the translation is looked up when it is
            // needed rather than once here. WithAllowMultipleInstances permits more than one
            // timeline of this type.
            var timelineType = new Finkit.ManicTime.Plugins.Timelines.TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => this.translator.GetTranslation("ManicTime.Source.CalendarExchange.TimelineType.DisplayName")).WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
            {
                // Each call yields a new timeline with an empty generic type name. Its default
                // display name comes from the timeline type.
                return new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "", 
                    t => t.TimelineType.GetDefaultDisplayName());
            });
            
            timelineTypeRegistry.RegisterTimeline(timelineType);
            
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity(null));
            
            // The day-view loader and the activity fetcher are each built once and registered as
            // single objects. The wizard view model factory is a method group, so it goes through
            // the service locator on each call.
            var dayViewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
            // The source type is keyed by TimelineTypeName, which holds the same string as
            // SourceTypeName.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                    () => this.translator.GetTranslation("ManicTime.Source.ExchangeCalendar.TimelineType.DisplayName"), 300)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("Images/ExchangeCalendarTimelineIcon32x32.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Source.ExchangeCalendar.AddTimelineWizard.PageWithSelection.Description")));
            
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, 
                serviceLocator.GetInstance<Wizard.AddExchangeCalendarSourceTimelineViewModel>);
            
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, dayViewLoader);
            
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, objectBuilder.Build<ExchangeCalendarActivityFetcher>());
        }
    }

    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }

    /// <summary>
    /// Each getter reads its key by nameof, while each setter writes a string literal. The literal
    /// must stay equal to the property name, or writes and reads would use different keys.
    /// </summary>
    public class ExchangeCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
    {
        public int Color
        {
            get => GetPropertyValueOrDefault<int>(nameof(Color));
            set => Properties["Color"] = value;
        }
        
        /// <summary>
        /// GetEvents takes the Office 365 path when this is non-null and no legacy login pair is
        /// present.
        /// </summary>
        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => Properties["AccessToken"] = value;
        }
        
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => Properties["SerializedTokenCache"] = value;
        }
        
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc));
            set => Properties["ValidUntilUtc"] = value;
        }
        
        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat));
            set => Properties["SerializedTokenCacheFormat"] = value;
        }
        
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId));
            set => Properties["ExchangeCalendarId"] = value;
        }
        
        public ExchangeCalendarTimeline(Finkit.ManicTime.Plugins.Timelines.TimelineType timelineType, string typeName, string genericTypeName, Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
