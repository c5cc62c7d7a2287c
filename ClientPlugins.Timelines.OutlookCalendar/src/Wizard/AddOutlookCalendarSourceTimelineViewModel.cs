/*
 * Wizard page that lets the user pick Outlook calendar folders, a title, an update interval in
 * seconds and whether to use categories, then creates or updates an Outlook calendar timeline in
 * the shared wizard state. When the view loads it lists the calendar folders from the importer
 * and, when editing, checks the folders already on the timeline and copies its settings. On Next,
 * checks run on the UI dispatcher: an interval that is not an integer is reset, the checked
 * folders become calendars on a new or the edited timeline, and a new timeline gets today's events
 * imported before it is added. Any exception is kept in Error and keeps the user on the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// Interval in seconds, held as text for binding and parsed only when the page is submitted.
    /// </summary>
    private string _UpdateInterval;

    public string UpdateInterval
    {
        get => _UpdateInterval;
        set
        {
            if(_UpdateInterval == value) return;
            _UpdateInterval = value;
            OnPropertyChanged();
        }
    }

    private string _Title;

    public string Title
    {
        get => _Title;
        set
        {
            if(_Title == value) return;
            _Title = value;
            OnPropertyChanged();
        }
    }
        
    private List<OutlookCalendarModelItem> _OutlookCalendars;

    public List<OutlookCalendarModelItem> OutlookCalendars
    {
        get => _OutlookCalendars;
        set
        {
            if (_OutlookCalendars == value) 
                return;
            _OutlookCalendars = value;
            OnPropertyChanged();
        }
    }
        
    private bool _ConnectionStatusVisible;
    public bool ConnectionStatusVisible 
    { 
        get => _ConnectionStatusVisible;
        set
        {
            if(_ConnectionStatusVisible == value) return;
            _ConnectionStatusVisible = value;
            OnPropertyChanged();
        }
    }
        
    private Exception _Error;

    public Exception Error
    {
        get => _Error;
        set
        {
            if (_Error == value) 
                return;
            _Error = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Worked out from OutlookCalendars on each read, so a null list gives false and one folder
    /// gives false.
    /// </summary>
    public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

    private bool _UseCategories;

    public bool UseCategories
    {
        get => _UseCategories;
        set
        {
            if(_UseCategories == value) return;
            _UseCategories = value;
            OnPropertyChanged();
        }
    }

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _globalAppSettings = globalAppSettings;
        Name = Translation.Current[Localization.Module.DisplayName];
        Title = Translation.Current[Localization.Module.DisplayName];
        // Default of 90 seconds, the same value used at submit when the text is empty.
        UpdateInterval = 90.ToString();
        HelpTopic = WebTopics.HelpAddOutlookTimeline;
        UseCategories = true;
    }
    
    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        // Each load replaces the list with new items, so check marks made before a reload are not
        // carried over.
        var calendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();
        OutlookCalendars = calendarFolders.Select(a => new OutlookCalendarModelItem() { OutlookCalendarFolder = a }).ToList();

        // With a single folder it is checked for the user, so Next works without picking anything.
        if (OutlookCalendars.Count == 1)
            OutlookCalendars[0].IsChecked = true;
                
        if (State.EditedTimeline != null)
        {
            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            // Folders are matched by Id, so calendars on the timeline that Outlook no longer lists
            // are not shown.
            foreach (var outlookCalendar in OutlookCalendars.Where(a => editedTimeline.OutlookCalendars.Any(b => b.OutlookCalendarId == a.OutlookCalendarFolder.Id)))
            {
                outlookCalendar.IsChecked = true;
            }
                    
            // An empty saved display name is shown as the watermark text instead.
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current[Localization.EditTimelinePage.TimelineDisplayNameWatermarkText] : State.EditedTimeline.DisplayName;

            // TotalSeconds is a double, so 90 seconds gives "90", while a fractional value would
            // fail the integer check on Next.
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

            UseCategories = editedTimeline.UseCategories;
        }

        OnPropertyChanged(nameof(Data));
    }
    
    public override Task<bool> CanMoveToNextPage()
    {
        // The checks run inside Task.Run, then Invoke moves them onto the UI thread because they
        // read and set bound properties.
        return Task.Run(() =>
        {
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // Text such as "abc" or a value beyond int range becomes "14". That differs from
                // the default of 90, which is used only for empty text at submit.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out var updateInterval))
                {
                    UpdateInterval = 14.ToString();
                }
                // False covers both no checked calendar and a caught exception. In both cases the
                // status area is shown and the page stays.
                if (!SubmitButtonClicked())
                {
                    ConnectionStatusVisible = true;
                    return false;
                }
                return true;
            });
        });
    }

    /// <summary>
    /// Keeps the color a calendar already has on the edited timeline. New calendars, and any on a
    /// new timeline, get white (255, 255, 255). Two entries with the same Id make SingleOrDefault
    /// throw, and the caller's catch takes that.
    /// </summary>
    private int GetColor(string calendarFolderId)
    {
        var calendar = State.EditedTimeline != null
            ? ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.SingleOrDefault(a => a.OutlookCalendarId == calendarFolderId)
            : null;
        if (calendar != null)
            return calendar.Color;
        return ColorHelper.RgbValuesToColor(255, 255, 255);
    }

    private bool SubmitButtonClicked()
    {
        try
        {
            var outlookCalendars = OutlookCalendars.Where(a => a.IsChecked).Select(a => new OutlookCalendar()
            {
                Name = a.OutlookCalendarFolder.Name,
                OutlookCalendarId = a.OutlookCalendarFolder.Id,
                Color = GetColor(a.OutlookCalendarFolder.Id)
            }).ToList();

            // Nothing checked fails without setting Error.
            if (outlookCalendars.Count == 0)
                return false;

            OutlookCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // The timeline type name is passed as both factory arguments.
                timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarLoaderPlugin.TimelineTypeName, OutlookCalendarLoaderPlugin.TimelineTypeName);
                timeline.SourceTypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
            }
            else
            {
                timeline = (OutlookCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Localization.Module.DisplayName] : Title;
            // The text already passed int.TryParse in CanMoveToNextPage, so Parse sees a valid
            // integer here.
            timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 90 : int.Parse(UpdateInterval));
            timeline.UseCategories = UseCategories;
            // The list is replaced as a whole, so unchecking a folder removes its calendar from
            // the timeline.
            timeline.OutlookCalendars = outlookCalendars;
            timeline.SourceAddress = "";

            if (State.EditedTimeline == null)
            {
                // Only for a new timeline: events from midnight today to midnight tomorrow are
                // read, shifted by the configured day start. Groups and activities are made
                // through the entity factory for this timeline. If the import throws, the timeline
                // is never added.
                OutlookCalendarImporter.GetEvents(outlookCalendars, UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date, Clock.Now().AddDays(1).Date, _globalAppSettings.GetSnapshot(null, false).GetDayStartShiftAsTimeSpan());
                State.AddTimeline(timeline);
            }
            else
            {
                // Edits are saved without importing events here.
                State.UpdateTimeline(timeline);
            }
            return true;
        }
        catch(Exception ex)
        {
            // Stored so the view can show the failure. The page then reports false.
            Error = ex;
            return false;
        }
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        // No page follows this one, which matches IsLastPage.
        return null;
    }

    public override bool IsLastPage => true;
}
