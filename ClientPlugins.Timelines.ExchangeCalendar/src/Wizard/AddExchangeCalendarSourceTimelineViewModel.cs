/*
 * Drives a single-page wizard step for an Exchange calendar timeline, exposing title, update
 * interval and connection status as bindable properties. On load it copies an edited timeline's
 * values and stored token into the shared credentials, then runs a connection check that refreshes
 * the token and fetches today's calendar items. The same check backs the test-connection command.
 * Cancelling during a check cancels its token and closes the wizard, and moving on validates the
 * interval and authentication on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ITimelineFactory = Finkit.ManicTime.Common.Core.ITimelineFactory;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
#pragma warning disable IDE0052 // Remove unread private members
			readonly ITimelineFactory _timelineFactory;
			readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly Office365Authentication _authentication;
	private readonly Office365Credentials _credentials;
	private readonly Office365CalendarService _office365CalenderService;
	private readonly IPE _iIpe;
	private readonly GlobalAppSettings _globalAppSettings;
	private bool _isEditing;
	private DelegateCommand _testConnectionCommand;
	private string _updateInterval;
	private string _title;
	private bool _connectionStatusVisible;
	private bool _isAuthSuccess;
	private Exception _error;
	private string _connectionErrorHelpTopic;

	public DelegateCommand TestConnectionCommand
	{
		get
		{
			return this._testConnectionCommand;
		}
		set
		{
			this._testConnectionCommand = value;
		}
	}

	public string UpdateInterval
	{
		get
		{
			return this._updateInterval;
		}
		set
		{
			// Equal values return early so no PropertyChanged is raised; the other setters follow
			// the same pattern, and for Error the comparison is by reference.
			if (this._updateInterval == value)
			{
				return;
			}
			this._updateInterval = value;
			OnPropertyChanged(nameof(UpdateInterval));
		}
	}

	public string Title
	{
		get
		{
			return this._title;
		}
		set
		{
			if (this._title == value)
			{
				return;
			}
			this._title = value;
			OnPropertyChanged(nameof(Title));
		}
	}

	public bool ConnectionStatusVisible
	{
		get
		{
			return this._connectionStatusVisible;
		}
		set
		{
			if (this._connectionStatusVisible == value)
			{
				return;
			}
			this._connectionStatusVisible = value;
			OnPropertyChanged(nameof(ConnectionStatusVisible));
		}
	}

	public bool IsAuthSuccess
	{
		get
		{
			return this._isAuthSuccess;
		}
		set
		{
			if (this._isAuthSuccess == value)
			{
				return;
			}
			this._isAuthSuccess = value;
			OnPropertyChanged(nameof(IsAuthSuccess));
		}
	}

	public Exception Error
	{
		get
		{
			return this._error;
		}
		set
		{
			if (this._error == value)
			{
				return;
			}
			this._error = value;
			OnPropertyChanged(nameof(Error));
		}
	}

	/// <summary>
	/// Non-null only while calendarAccessCheck is running, so OnCancel can tell whether a check is
	/// in progress.
	/// </summary>
	private CancellationTokenSource _cancellationTokenSource;

	public string ConnectionErrorHelpTopic
	{
		get
		{
			return this._connectionErrorHelpTopic;
		}
		set
		{
			if (this._connectionErrorHelpTopic == value)
			{
				return;
			}
			this._connectionErrorHelpTopic = value;

			OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
		}
	}

	public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365Authentication authentication, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
	{
		_timelineFactory = timelineFactory;
		_timelineEntityFactory = timelineEntityFactory;
		_credentials = credentials;
		_authentication = authentication;
		_office365CalenderService = office365CalenderService;
		_iIpe = iIpe;
		_globalAppSettings = globalAppSettings;
		Name = Translation.Current["ID_CALENDAR_EXCHANGE"];
		Title = Translation.Current["ID_CALENDAR_EXCHANGE"];
		// Seconds, matching how OnViewLoaded fills this from TimeSpan.TotalSeconds.
		UpdateInterval = "60";
		HelpTopic = WebTopics.HelpAddExchangeTimeline;
		IsAuthSuccess = false;
		TestConnectionCommand = new DelegateCommand(calendarAccessCheck)
		{
			CanExecute = true,
		};
		ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
	}

		public override void OnViewLoaded(bool isReloaded)
		{
				base.OnViewLoaded(isReloaded);

				if (State.EditedTimeline != null)
				{
						// The edited timeline must be an ExchangeCalendarTimeline, or this cast
						// throws.
						var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
						Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["ID_CALENDAR_EXCHANGE"] : State.EditedTimeline.DisplayName;
						// For example, an interval of one hour becomes "3600".
						var updateIntervalSeconds = State.EditedTimeline.UpdateInterval.TotalSeconds;
						UpdateInterval = updateIntervalSeconds.ToString();


						// With no stored token, whatever the shared credentials already hold is
						// left in place.
						if (editedTimeline.AccessToken != null) _credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);

						// Set before the check below, so the token refresh receives false for an
						// existing timeline and true for a new one.
						_isEditing = true;

				}

				calendarAccessCheck();
		}


		/// <summary>
		/// async void, so any failure must be caught here; every exception, including cancellation
		/// through OnCancel, is logged and shown through Error and ConnectionStatusVisible.
		/// </summary>
		private async void calendarAccessCheck()
		{
				try
				{
						Error = null;
						ConnectionStatusVisible = false;
						IsRefreshing = true;
						ShowCancelButton = true;
						_cancellationTokenSource = new CancellationTokenSource();


						await _authentication.RefreshTokenSilentlyAsync(_isEditing == false, _cancellationTokenSource.Token);


						// A query for today's date only, used to prove that the refreshed token
						// can read the calendar.
						await _office365CalenderService.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);

						IsAuthSuccess = true;
				}
				catch (Exception exception)
				{
						Error = exception;

						ConnectionStatusVisible = true;

						ApplicationLog.WriteError(exception);

						IsAuthSuccess = false;
				}
				finally
				{
						ShowCancelButton = false;
						IsRefreshing = false;
						// Cleared whether the check succeeded or failed, so a later OnCancel
						// neither cancels nor closes.
						_cancellationTokenSource = null;
				}
		}

	private int createExchangeColor()
	{
		// A new timeline gets 0xef in each RGB channel, while an edited one keeps its stored
		// color.
		return State.EditedTimeline == null
			? ColorHelper.RgbValuesToColor(0xef, 0xef, 0xef)
			: ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
	}

	public override WizardModel<TimelineEditorWizardState> GetNextPage()
	{
		// No further page follows, which matches IsLastPage below.
		return null;
	}

	public override bool IsLastPage => true;

	protected override void OnCancel()
	{
		// Outside a running check this returns without cancelling anything or raising a close
		// request.
		if (_cancellationTokenSource == null)
		{
			return;
		}

		_cancellationTokenSource.Cancel();
		_cancellationTokenSource.Dispose();
		OnCloseRequested(MessageButtons.Cancel);
	}

	public override Task<bool> CanMoveToNextPage()
	{
		// OnEditMoveButton sets bound properties, so the worker task marshals it back onto the UI
		// dispatcher.
		return Task.Run(() =>
				Application.Current.Dispatcher.Invoke(OnEditMoveButton)
		);
	}

	private bool OnEditMoveButton()
	{
		// Empty or non-integer text such as "abc" is reset to "60", while any integer, including
		// "0" or "-5", is kept unchanged.
		if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
		{
			UpdateInterval = "60";
		}

		// When CheckAuthentication returns false, the connection status is shown and the wizard
		// stays on this page.
		if (!CheckAuthentication())
		{
			ConnectionStatusVisible = true;
			return false;
		}

		return true;
	}

}
