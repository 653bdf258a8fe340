namespace ClientPlugins.Timelines.OutlookCalendar.Wizard;
/// <summary>
/// Interaction logic for AddOutlookCalendarSourceTimelineView.xaml
/// </summary>
public partial class AddOutlookCalendarSourceTimelineView
{
    /// <summary>
    /// The view has no code-behind logic; all content comes from the XAML.
    /// </summary>
    public AddOutlookCalendarSourceTimelineView()
    {
        InitializeComponent();
    }
}
