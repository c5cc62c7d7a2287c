/*
 * Registers the Outlook calendar timeline with the host when the plugin is constructed: its
 * timeline type and factories, the activity fetcher, the source type shown when adding a timeline,
 * the day view loader and the add-timeline view model. Every registration uses the
 * TimelineTypeName key, and the display texts are looked up through the translator only when
 * requested.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Views.WizardShared;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Ioc;
using Finkit.ManicTime.Shared.ObjectBuilding;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarLoaderPlugin
{
    private readonly ITranslator _translator;
    /// <summary>
    /// Translation key rather than display text; it is passed to timelines as their generic type
    /// name and translated for the source type's name.
    /// </summary>
    private const string PluginName = "ManicTime.Plugin.OutlookCalendar.Name";

    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarLoaderPlugin(
        IServiceLocator serviceLocator,
        ITranslator translator, 
        ITimelineTypeRegistry timelineTypeRegistry, 
        ISourceTypeRegistry sourceTypeRegistry, 
        IObjectBuilder objectBuilder,
        PluginContext pluginContext)
    {
        _translator = translator;

        // Built once here and registered below as the day view loader for this timeline type.
        var dayViewLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();

        // Multiple instances are allowed, so a user can add several Outlook timelines, each with
        // its own calendar selection.
        var timelineType = new TimelineType(
            pluginContext.Spec,
            TimelineTypeName,
            () => _translator.GetTranslation("OutlookCalendar.TimelineType"))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Each call creates a new timeline whose default display name comes from its timeline
        // type.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new OutlookCalendarTimeline(
                timelineType,
                TimelineTypeName,
                PluginName,
                timeline => timeline.TimelineType.GetDefaultDisplayName()
            ));
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<OutlookCalendarActivityFetcher>());
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(
                TimelineTypeName,
                () => _translator.GetTranslation(PluginName),
                4)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
                .WithIcon32Path("pack://application:,,,/" + ResourceLocator.ExecutingAssemblyAlias + ";component/Resources/outlook-Logo.png")
                .WithGetDescription(() => _translator.GetTranslation("OutlookCalendar.Wizard.Type.Description")));
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);
        // The method group is passed as a factory, so a view model is resolved from the service
        // locator whenever the factory is invoked.
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
            TimelineTypeName,
            serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);
    }
}
