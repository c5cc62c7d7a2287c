/*
 * Wizard page that collects settings for a calendar timeline fed from Office 365, checks that
 * sign-in works, and writes the result into the shared wizard state. When an existing timeline is
 * being edited, OnViewLoaded copies its title, interval and stored credentials into the page, then
 * starts a connection test. TestConnection refreshes the token and fetches today's calendar items,
 * recording success in IsAuthSuccess. CanMoveToNextPage validates on the UI dispatcher and refuses
 * to finish until a test has succeeded. It then creates or updates the timeline from the page
 * fields and the shared credentials object.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ObjectModel.Base;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    private readonly Office365Authentication _authentication;
    private readonly Office365Credentials _credentials;
    private readonly Office365CalendarService _office365CalenderService;
    private readonly GlobalAppSettings _globalAppSettings;

    private readonly IPluginDataRepository _pluginDataRepository;
    /// <summary>
    /// Set to true only in OnViewLoaded for an edited timeline, and passed negated to
    /// RefreshTokenSilentlyAsync, so new and edited timelines refresh with opposite arguments.
    /// </summary>
    private bool _forceAuthentication;

    public DelegateCommand TestConnectionCommand { get; set; }

    /// <summary>
    /// Text bound to the page that holds whole seconds; text that does not parse as an int is reset
    /// to "600" during validation.
    /// </summary>
    private string _updateInterval;

    public string UpdateInterval
    {
        get { return _updateInterval; }
        set
        {
            if (_updateInterval == value) return;
            _updateInterval = value;
            OnPropertyChanged(nameof(UpdateInterval));
        }
    }

    private string _title;

    public string Title
    {
        get { return _title; }
        set
        {
            if (_title == value) return;
            _title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// Shown after a failed test, or when the user tries to finish before any test has succeeded.
    /// </summary>
    private bool _connectionStatusVisible = false;

    public bool ConnectionStatusVisible
    {
        get => _connectionStatusVisible;
        set
        {
            if (_connectionStatusVisible == value) return;
            _connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
        }
    }

    private bool _isAuthSuccess;

    public bool IsAuthSuccess
    {
        get { return _isAuthSuccess; }
        set
        {
            if (_isAuthSuccess == value) return;
            _isAuthSuccess = value;
            OnPropertyChanged(nameof(IsAuthSuccess));
        }
    }

    private Exception _error;

    public Exception Error
    {
        get { return _error; }
        set
        {
            if (_error == value) return;
            _error = value;
            OnPropertyChanged(nameof(Error));
        }
    }

    public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
        Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService, IPluginDataRepository pluginDataRepository, GlobalAppSettings globalAppSettings)
    {
        _timelineFactory = timelineFactory;
        _timelineEntityFactory = timelineEntityFactory;
        _credentials = credentials;
        _authentication = authentication;
        _office365CalenderService = office365CalenderService;
        _pluginDataRepository = pluginDataRepository;
        _globalAppSettings = globalAppSettings;

        Name = Translation.Current["Exchange Calendar"];
        Title = Translation.Current["Exchange Calendar"];

        // Default of 600 seconds, which is ten minutes.
        UpdateInterval = "600";
        HelpTopic = WebTopics.HelpAddExchangeTimeline;
        IsAuthSuccess = false;

        TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
    }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        // A new timeline has nothing to prefill, so no automatic test runs and IsAuthSuccess stays
        // false until the user tests.
        if (State.EditedTimeline == null)
            return;

        Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Exchange Calendar"] : State.EditedTimeline.DisplayName;
        var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
        // The interval and global credentials are copied only when a token was stored; otherwise
        // the default "600" remains.
        if (timeline.AccessToken != null)
        {
            UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
            _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        }

        _forceAuthentication = true;

        // TestConnection is async void, so OnViewLoaded returns before the test completes.
        TestConnection();
    }

    private async void TestConnection()
    {
        try
        {
            Error = null;
            ConnectionStatusVisible = false;
            // Because of ConfigureAwait(false), the setters after this await may run on a
            // thread-pool thread rather than the UI thread.
            await _authentication.RefreshTokenSilentlyAsync(!_forceAuthentication).ConfigureAwait(false);

            // Fetching today's items proves the token works, and the result is discarded; any
            // exception marks the test as failed.
            await _office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date, null);

            IsAuthSuccess = true;
        }
        catch (Exception exception)
        {
            // The error is kept for display and logged, and the false IsAuthSuccess blocks
            // finishing the wizard.
            Error = exception;
            ConnectionStatusVisible = true;
            ApplicationLog.WriteError(exception);
            IsAuthSuccess = false;
        }
    }

    public override Task<bool> CanMoveToNextPage()
    {
        // Validation runs in Task.Run, but CanMoveToNextPageOnDispatcher marshals back to the UI
        // thread for property and state changes.
        return Task.Run(CanMoveToNextPageOnDispatcher);
    }

    private int GetColor()
    {
        if (State.EditedTimeline != null)
        {
            return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
        }

        // New timelines get the color with RGB values 8, 175, 181, while edited ones keep their
        // stored color.
        return ColorHelper.RgbValuesToColor(8, 175, 181);
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
        return null;
    }

    /// <summary>
    /// GetNextPage returns null, and this page completes the wizard.
    /// </summary>
    public override bool IsLastPage => true;

    private bool CanMoveToNextPageOnDispatcher()
    {
        return Application.Current.Dispatcher.Invoke(() =>
        {
            // For example, "" or "abc" becomes "600"; a value out of Int32 range also fails
            // TryParse and is reset.
            if (string.IsNullOrEmpty(UpdateInterval) || !Int32.TryParse(UpdateInterval, out var number))
            {
                UpdateInterval = "600";
            }

            if (!IsAuthSuccess)
            {
                ConnectionStatusVisible = true;

                return false;
            }

            // The factory receives the timeline type name as both of its arguments.
            var timeline = State.EditedTimeline == null
                ? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName)
                : (ExchangeCalendarTimeline)State.EditedTimeline;
            timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            timeline.DisplayName = Title;
            // The check above guarantees the text parses, so "900" becomes a 15-minute interval.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
            timeline.Color = GetColor();
            // The token the connection test signed in with, so the timeline can renew it later.
            timeline.AccessToken = _credentials.AccessToken;
            // Expiry is stored as ISO 8601 text.
            timeline.ValidUntilUtc = _credentials.ValidUntil.Iso8601Formatted();
            // Each element of the serialized token cache is converted to int for storage on the
            // timeline.
            timeline.SerializedTokenCache = _credentials.SerializedTokenCache.Select(a => (int)a).ToArray();
            timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

            // A new timeline is added to the wizard state, and an edited one is updated in place.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);

            return true;
        });
    }
}
