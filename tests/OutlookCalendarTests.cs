/*
 * Checks the Outlook calendar plug-in: what its timeline type registers with the host and how the
 * day view loader reports that Outlook cannot be reached. It also covers the two pieces of group
 * handling that need no Outlook: mapping category colour indexes, and finding a group from an
 * item's categories.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Plugins.Tests;

public class OutlookCalendarTests : IDisposable
{
    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// A timeline with two calendars, the second tied to an Outlook calendar id, and with
    /// categories turned on.
    /// </summary>
    private string TimelineFile() => _data.File("o.json", $$"""
        { "type": "{{OutlookCalendarPlugin.TimelineTypeName}}", "displayName": "Outlook", "useCategories": true,
          "outlookCalendars": [ { "name": "Calendar", "color": 255 }, { "name": "Team", "color": 65280, "outlookCalendarId": "00AB" } ] }
        """);

    [Fact]
    public void Timeline_type_method_registers_the_type_with_its_properties_and_services()
    {
        using var host = _data.Host(typeof(OutlookCalendarPlugin));

        var entry = host.TimelineTypes[OutlookCalendarPlugin.TimelineTypeName];
        var timeline = (OutlookCalendarTimeline)host.LoadTimeline(TimelineFile());

        Assert.Equal("Resources/outlook_calendar_timeline.png", entry.Type.Properties[TimelineProperties.Icon]);
        // The list text is stored as a function and called here; its result ends with the resource
        // key.
        Assert.EndsWith("OutlookCalendar.Name.ListText", ((Func<string>)entry.Type.Properties[TimelineProperties.ListText])());
        Assert.IsType<SingleGroupActivity>(host.Create<Activity>(timeline));
        Assert.Equal(["Calendar", "Team"], timeline.OutlookCalendars.Select(c => c.Name));
        Assert.True(timeline.UseCategories);
        Assert.IsType<OutlookCalendarDayViewLoader>(entry.Loader);
        Assert.IsType<OutlookCalendarActivityFetcher>(entry.Fetcher);
        Assert.IsType<AddOutlookCalendarSourceTimelineViewModel>(entry.CreateViewModel());
    }

    [Fact]
    public void Loader_reports_the_failure_to_reach_outlook_for_the_timeline()
    {
        using var host = _data.Host(typeof(OutlookCalendarPlugin));
        var timeline = host.LoadTimeline(TimelineFile());

        var (result, error) = Assert.Single(host.LoadDayView(timeline, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)));

        // Linux has no COM: no type for Outlook's ProgID, so creating the application fails.
        Assert.Null(result);
        Assert.Equal("type", Assert.IsType<ArgumentNullException>(error).ParamName);
    }

    [Fact]
    public void Category_colours_map_from_0_to_25_only()
    {
        // Indexes 0 and 25 are the two ends of the table. Any index outside that range throws
        // rather than falling back to a colour.
        Assert.Equal(ColorHelper.RgbValuesToColor(229, 20, 0), OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(ColorHelper.RgbValuesToColor(197, 140, 133), OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void Groups_by_first_category_fall_back_to_the_current_default_group()
    {
        var groups = new OutlookGroups();
        // With no default group set, a category that matches no group throws.
        Assert.ThrowsAny<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var calendar = new Group { DisplayName = "Calendar" };
        var team = new Group { DisplayName = "Team" };
        groups.Add(work);
        groups.SetDefaultGroup(calendar);
        // Setting a second default replaces the first, so Calendar is no longer among the groups
        // afterwards.
        groups.SetDefaultGroup(team);

        Assert.Same(work, groups.GetGroup("Work, Travel"));
        // Only the first category counts: Travel has no group, so the default Team answers even
        // though Work appears later in the list.
        Assert.Same(team, groups.GetGroup("Travel, Work"));
        Assert.Same(team, groups.GetGroup(""));
        // Enumeration yields only the added group and the current default.
        Assert.Equal([work, team], groups);
    }
}
