/*
 * Drives a one-page wizard that adds or edits a Google Calendar timeline. For a new timeline, the
 * Authorize command gets an OAuth credential under a key created for this page, then loads
 * calendars with that same key. For an existing timeline, calendars load when the view loads,
 * using the timeline's own key, and its saved choices are pre-checked. Moving on runs SaveTimeline
 * on the UI dispatcher, which writes the checked calendar ids into a timeline added to or updated
 * in the shared wizard state. Cancelling during sign-in signals the pending credential request.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    readonly ITimelineFactory timelineFactory;
    readonly GoogleCalendarService googleCalendarService;
    /// <summary>
    /// Set by FetchCredentials and cleared when sign-in fails; a non-null value is what lets
    /// SaveTimeline create a new timeline, and it counts toward ConnectionSuccessful.
    /// </summary>
    UserCredential credential;
    /// <summary>
    /// Non-null only while Authorize is awaiting a credential; OnCancel checks this to know whether
    /// there is a request to cancel.
    /// </summary>
    CancellationTokenSource cancellationTokenSource;

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;

        // Title starts as the same localized text as Name; it can be edited or replaced by the
        // existing timeline's name, and becomes the saved display name.
        Name = Translation.Current[StringTable.GetString(36882)];
        Title = Translation.Current[StringTable.GetString(36882)];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(Authorize);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public DelegateCommand AuthorizeCommand
    {
        get => field;
        private set;
    }

    public string Title
    {
        get => field;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    /// <summary>
    /// Also raises ConnectionError and ConnectionSuccessful, since their values are only meaningful
    /// once the status is shown.
    /// </summary>
    public bool ConnectionStatusVisible
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
            OnPropertyChanged("ConnectionError");
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public Exception Error
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged("ConnectionError");
            // Every change is handed to ViewHelper.ShowError, including the null that Authorize
            // sets to clear an earlier error.
            ViewHelper.ShowError(WindowHost, field);
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool CalendarListVisible
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get;
        set
        {
            if (field == value)
                return;

            field = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// Computed on each read with no backing field, so Authorize raises its change notice itself
    /// once credential and Error have settled.
    /// </summary>
    public bool ConnectionSuccessful
    {
        get
        {
            //Someone successfully opened a wizard on an existing timeline, which proves that it works
            return (State.EditedTimeline != null || credential != null) && Error == null;
        }
    }

    /// <summary>
    /// Made once per view model, so the credential from Authorize, the calendar list loaded after
    /// it and a newly created timeline all share one key.
    /// </summary>
    readonly string timelineKey = Guid.NewGuid().ToString();

    public async override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        var isNewTimeline = State.EditedTimeline == null;

        // For an existing timeline, opening the page is enough to list its calendars without
        // signing in again; a load failure is surfaced through Error instead of escaping this
        // async void method.
        if (!isNewTimeline)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                ? Translation.Current[StringTable.GetString(38321)]
                : State.EditedTimeline.DisplayName;

            try
            {
                await LoadCalendars();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
        }

        // Sign-in is only offered for new timelines; an existing one keeps the key it was saved
        // with.
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    async void Authorize()
    {
        try
        {
            // A new attempt clears the error of an earlier one.
            Error = null;
            IsRefreshing = true;
            cancellationTokenSource = new CancellationTokenSource();
            ShowCancelButton = true;

            await FetchCredentials(cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Drops a credential from an earlier successful attempt, so a failed retry cannot be
            // saved as a new timeline.
            credential = null;
            Error = ex;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            // With the source cleared, OnCancel does nothing once sign-in has finished, whatever
            // its outcome.
            cancellationTokenSource = null;
        }

        try
        {
            // Runs whatever the sign-in outcome; a failure here is stored in Error and shown with
            // the connection status.
            await LoadCalendars();
        }
        catch (Exception ex)
        {
            Error = ex;
        }

        OnPropertyChanged(nameof(ConnectionSuccessful));
        ConnectionStatusVisible = true;
    }

    public override async Task<bool> CanMoveToNextPage()
    {
        // SaveTimeline changes bound properties and wizard state, so it runs through the
        // application dispatcher; the pool task only waits for that synchronous invoke and returns
        // its result.
        return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => SaveTimeline()));
    }

    bool SaveTimeline()
    {
        // Hides any earlier status while saving; it reappears only when no calendar is checked.
        ConnectionStatusVisible = false;

        GoogleCalendarTimeline timeline;

        if (State.EditedTimeline is not null)
        {
            timeline = (GoogleCalendarTimeline) State.EditedTimeline;
        }
        else if (credential is not null)
        {
            // Reached only with a credential from this page; with neither a credential nor an
            // edited timeline, saving returns false.
            timeline = (GoogleCalendarTimeline) timelineFactory.Create(StringTable.GetString(36925), StringTable.GetString(36948));

            timeline.SourceTypeName = StringTable.GetString(36925);
            // Links the new timeline to the credential and calendars fetched under this page's
            // key.
            timeline.TimelineKey = timelineKey;
            timeline.SourceAddress = "";
        }
        else
        {
            return false;
        }

        // An empty title falls back to a localized default name.
        timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["AddGoogleCalendarTimeline_DefaultDisplayName"];
        timeline.UpdateInterval = TimeSpan.FromMinutes(ResourceArrays.GetDouble(0));

        // CalendarList is only assigned by LoadCalendars; a list that failed to load counts as
        // no calendar checked.
        var calendarsToShow = (CalendarList ?? []).Where(item => item.IsChecked).ToArray();

        if (calendarsToShow.Any() == false)
        {
            // Setting Error shows the notice, and returning false makes CanMoveToNextPage report
            // false.
            Error = new ArgumentException("AddGoogleCalendarTimeline_NoticeChooseCalendar");
            ConnectionStatusVisible = true;
            return false;
        }

        // Only ids are kept; for example, five listed calendars with two checked store two ids.
        timeline.CalendarsToShow = calendarsToShow.Select(item => item.Id).ToArray();

        if (State.EditedTimeline is null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);

        return true;
    }

    async Task<bool> FetchCredentials(CancellationToken cancellationToken)
    {
        credential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
        return credential != null;
    }

    async Task LoadCalendars()
    {
        // The cast gives null for a new timeline, which selects the page-key branch.
        var editedTimeline = (GoogleCalendarTimeline) State.EditedTimeline;

        if (editedTimeline is null)
        {
            CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
        }
        else
        {
            CalendarList = await googleCalendarService.GetCalendarList(editedTimeline.TimelineKey);

            if (editedTimeline.CalendarsToShow is not null)
            {
                // Marks the saved ids as checked; a saved id missing from the fetched list matches
                // nothing and is not written back on the next save.
                CalendarList.Each(x =>
                {
                    if (editedTimeline.CalendarsToShow.Contains(x.Id))
                        x.IsChecked = true;
                });
            }
        }

        // Skipped when GetCalendarList throws, so the list only appears after a successful load.
        CalendarListVisible = true;
    }

    /// <summary>
    /// The wizard has this single page, so there is no next page.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState>? GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        if (cancellationTokenSource is not null)
        {
            // Signals the token given to GetCredentialsAsync; Authorize swallows the resulting
            // OperationCanceledException, and its finally block then clears the field.
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();

            // The close request is only made while sign-in is running; otherwise this override
            // does nothing.
            OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
