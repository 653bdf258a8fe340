/*
 * Wizard page that lists Outlook's calendar folders and pre-checks the ones an edited timeline
 * already holds. On finishing, it writes the checked folders and the categories flag onto that
 * timeline, or onto a new one from the factory, and adds or updates it in the wizard state.
 * OnViewLoaded fills Calendars and CanMoveToNextPage reads them. If reading the folders fails, the
 * list stays as it was (empty at first), so the timeline ends up with no calendars.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;

/// <summary>
/// Lists Outlook's calendar folders to check; finishing stores the checked ones on a new or the
/// edited timeline.
/// </summary>
public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    private readonly ITimelineFactory _timelineFactory;

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
    {
        _timelineFactory = timelineFactory;
    }

    public List<OutlookCalendarModelItem> Calendars { get; private set; } = new();

    public bool UseCategories { get; set; }

    public override void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        var editedTimeline = State.EditedTimeline as OutlookCalendarTimeline;
        // A new timeline has no edited instance, so the flag starts off.
        UseCategories = editedTimeline?.UseCategories ?? false;

        try
        {
            Calendars = OutlookCalendarImporter.GetAllCalendarFolders()
                .Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder,
                    IsChecked = editedTimeline?.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id) == true
                })
                .ToList();
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }

        // Raised after the try, so the view refreshes even when reading the folders failed.
        OnPropertyChanged(nameof(Calendars));
        OnPropertyChanged(nameof(UseCategories));
    }

    public override Task<bool> CanMoveToNextPage()
    {
        var timeline = (OutlookCalendarTimeline)(State.EditedTimeline
            ?? _timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName));

        timeline.UseCategories = UseCategories;
        // Replaces the whole calendar list, so unchecking a folder removes it. The color comes
        // from RandomColorGenerator fed with the folder name.
        timeline.OutlookCalendars = Calendars
            .Where(item => item.IsChecked)
            .Select(item => new OutlookCalendar
            {
                Name = item.OutlookCalendarFolder.Name,
                OutlookCalendarId = item.OutlookCalendarFolder.Id,
                Color = RandomColorGenerator.GetRandomColor(item.OutlookCalendarFolder.Name)
            })
            .ToList();

        if (State.EditedTimeline is null)
            State.AddTimeline(timeline);
        else
            State.UpdateTimeline(timeline);

        // This page never refuses to move on; it has no validation of its own.
        return Task.FromResult(true);
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

    public override bool IsLastPage => true;
}
