/*
 * Runs a one-page wizard that creates a new Google Calendar timeline or edits an existing one. For
 * a new timeline, the Authorize command gets credentials under a key made for this wizard and then
 * loads the calendar list. For an edited timeline, the list is loaded when the view loads, using
 * the timeline's own key, and its saved calendars come back checked. On finish, CanMoveToNextPage
 * runs GetTimeline on a background task, which goes back to the UI dispatcher to build or update
 * the timeline and hand it to the wizard state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		/// <summary>
		/// The key is made once per wizard instance. Credentials are requested under it, and a new
		/// timeline gets it as its TimelineKey, so the two share the same key.
		/// </summary>
		private readonly string _ongoingWizardKey = Guid.NewGuid().ToString();
		private readonly ITimelineFactory _timelineFactory;
		private readonly GoogleCalendarService _googleCalendarService;
		private UserCredential _userCredential;
		private CancellationTokenSource _cancelAuthorizationSource;

		public DelegateCommand AuthorizeCommand { get; private set; }

		private string _title;
		public string Title
		{
			get => _title;
			set
			{
				if (_title == value)
					return;

				_title = value;
				OnPropertyChanged("Title");
			}
		}

		private bool _connectionStatusVisible;
		public bool ConnectionStatusVisible
		{
			get => _connectionStatusVisible;
			set
			{
				if (_connectionStatusVisible == value)
					return;

				_connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
				// ConnectionSuccessful is computed from other fields, so its change is raised
				// together with the visibility flag.
				OnPropertyChanged("ConnectionSuccessful");
			}
		}

		private Exception _error;
		public Exception Error
		{
			get => _error;
			set
			{
				if (_error == value)
					return;

				_error = value;
				OnPropertyChanged("Error");

				// Any change to a new value goes through ShowError. Code that must clear the error
				// without a dialog writes the field directly, as OnAuthorize does.
				ViewHelper.ShowError(WindowHost, Error);
			}
		}

		private GoogleCalendarListItem[] _calendarList;
		public GoogleCalendarListItem[] CalendarList
		{
			get => _calendarList;
			set
			{
				if (_calendarList == value)
					return;

				_calendarList = value;
				OnPropertyChanged("CalendarList");
			}
		}

		private bool _calendarListVisible;
		public bool CalendarListVisible
		{
			get => _calendarListVisible;
			set
			{
				if (_calendarListVisible == value)
					return;

				_calendarListVisible = value;
				OnPropertyChanged("CalendarListVisible");
			}
		}

		/// <summary>
		/// Editing an existing timeline counts as connected without authorizing. A new timeline
		/// counts only once credentials were obtained, and in both cases only while no error is
		/// set.
		/// </summary>
		public bool ConnectionSuccessful =>
			(State.EditedTimeline != null ||
			_userCredential != null) &&
			Error == null;

		public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
		{
			_timelineFactory = timelineFactory;
			_googleCalendarService = googleCalendarService;

			Name = Translation.Current["Google.SourceName.GoogleCalendar"];
			Title = Translation.Current["Google.SourceName.GoogleCalendar"];
			HelpTopic = WebTopics.HelpAddGoogleTimeline;
			AuthorizeCommand = new DelegateCommand(OnAuthorize);
		}

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			var isNewTimeline = State.EditedTimeline == null;

			if (!isNewTimeline)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Google.Wizard.Config.Title"] : State.EditedTimeline.DisplayName;

				try
				{
					await UpdateCalendarList();
				}
				catch (Exception exc)
				{
					Error = exc;
				}
			}

			// Authorization is offered only for new timelines; an edited timeline keeps its
			// existing key.
			AuthorizeCommand.CanExecute = isNewTimeline;
		}

		/// <summary>
		/// Exceptions are caught inside, since an async void handler has no caller to receive them.
		/// </summary>
		private async void OnAuthorize()
		{
			try
			{
				// A new attempt starts without the error of the last one; the field is cleared, so no
				// error dialog is shown for it.
				_error = null;
				IsRefreshing = true;
				ShowCancelButton = true;
				_cancelAuthorizationSource = new CancellationTokenSource();

				await GetCredentials(_cancelAuthorizationSource.Token);
			}
			catch (OperationCanceledException)
			{
				// Authorization was canceled. Just ignore it, nothing needs to be done about it.
			}
			catch (Exception ex)
			{
				_userCredential = null;

				Error = ex;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				// Clearing the source lets OnCancel tell that no authorization is running any
				// more.
				_cancelAuthorizationSource = null;
			}

			try
			{
				// The list load is tried after every attempt, including a canceled or failed one.
				// An error from it replaces the one set above.
				await UpdateCalendarList();
			}
			catch (Exception exc)
			{
				Error = exc;
			}

			OnPropertyChanged(nameof(ConnectionSuccessful));
			ConnectionStatusVisible = true;
		}

		private async Task UpdateCalendarList()
		{
			var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

			if (editedTimeline == null)
			{
				CalendarList = await _googleCalendarService.GetCalendarList(_ongoingWizardKey);
			}
			else
			{
				CalendarList = await _googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);

				if (editedTimeline.CalendarsToShow != null)
				{
					// Each calendar whose Id is among the saved ids is checked. For example, with
					// saved ids "a" and "c" and a list a, b, c, only a and c are checked; b keeps
					// whatever IsChecked the service returned.
					EnumerableHelper.Each(CalendarList, c =>
					{
						if (editedTimeline.CalendarsToShow.Contains(c.Id))
							c.IsChecked = true;
					});
				}
			}

			CalendarListVisible = true;
		}

		private async Task<bool> GetCredentials(CancellationToken cancellationToken)
		{
			_userCredential = await _googleCalendarService.GetCredentialsAsync(_ongoingWizardKey, cancellationToken);

			return _userCredential != null;
		}

		private bool GetTimeline()
		{
			bool GetTimelineAndAppliy()
			{
				ConnectionStatusVisible = false;

				GoogleCalendarTimeline googleCalendarTimeline;
				if (State.EditedTimeline == null)
				{
					// With no credentials, a new timeline cannot be built, so the page stays open
					// with no error shown.
					if (_userCredential == null)
						return false;

					googleCalendarTimeline = (GoogleCalendarTimeline)_timelineFactory.Create(GoogleCalendarLoaderPlugin.SourceTypeName, GoogleCalendarTimeline.SourceParametersKeyGuid);
					googleCalendarTimeline.SourceAddress = "";
					googleCalendarTimeline.TimelineKey = _ongoingWizardKey;
					googleCalendarTimeline.SourceTypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
				}
				else
				{
					googleCalendarTimeline = (GoogleCalendarTimeline)State.EditedTimeline;
				}

				googleCalendarTimeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Google.NewTimeline.Name"];
				googleCalendarTimeline.UpdateInterval = TimeSpan.FromMinutes(1);
				// A calendar list that was never loaded has no calendar checked.
				var checkedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where(c => c.IsChecked).ToArray();
				if (checkedCalendars.Any() == false)
				{
					// Setting Error shows the dialog, and returning false keeps the wizard on this
					// page.
					Error = new ArgumentException("Google.Wizard.Config.VisibleCalendars.Error");

					ConnectionStatusVisible = false;
					return false;
				}

				googleCalendarTimeline.CalendarsToShow = checkedCalendars.Select(c => c.Id).ToArray();

				// A new timeline is added to the state, and an edited one is updated through the
				// same object that was passed in.
				if (State.EditedTimeline == null)
					State.AddTimeline(googleCalendarTimeline);
				else
					State.UpdateTimeline(googleCalendarTimeline);

				return true;
			}

			// CanMoveToNextPage calls this from a thread-pool task. The inner function is
			// therefore run synchronously on the UI dispatcher, because it sets bound properties
			// and may show dialogs, and its bool result comes back through Invoke.
			return Application.Current.Dispatcher.Invoke<bool>(GetTimelineAndAppliy);
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		/// <summary>
		/// This is the only page, which is why GetNextPage returns null.
		/// </summary>
		public override bool IsLastPage => true;

		public override async Task<bool> CanMoveToNextPage()
		{
			return await Task.Factory.StartNew(GetTimeline);
		}

		protected override void OnCancel()
		{
			if (_cancelAuthorizationSource != null)
			{
				// This override acts only while authorization is running: it cancels it and closes
				// the wizard. Otherwise this override does nothing.
				_cancelAuthorizationSource.Cancel();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}
	}
}
