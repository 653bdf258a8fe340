/*
 * Checks the Google Calendar plug-in against an account file read from the plug-in's content
 * folder and named after the timeline's key. Timeline writes that file under whatever key it is
 * given, while the timeline itself always asks for acct, so passing any other key leaves the
 * account missing and exercises the error paths. The day view, the newest-first listing with and
 * without a shifted day start, and the add-timeline wizard's sign-in flow each run through a fresh
 * host.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Plugins.Activities;
using Xunit;

namespace Plugins.Tests;

public class GoogleCalendarTests : IDisposable
{
    /// <summary>
    /// Three calendars, of which the timeline shows only work and home. Night shift crosses
    /// midnight into Today, Holiday and Trip are all-day, and Early sits just after midnight the
    /// next day. Dentist and the third calendar's Hidden never fall into a range the tests look at.
    /// </summary>
    private const string Account = """
        { "calendars": [
          { "id": "work", "title": "Work", "color": "#3366CC", "events": [
            { "id": "w1", "summary": "Night shift", "location": "Lab", "start": "2026-12-13T22:00", "end": "2026-12-14T02:00" },
            { "id": "w2", "summary": "Holiday", "start": "2026-12-14", "end": "2026-12-15", "allDay": true },
            { "id": "w3", "summary": "Review", "start": "2026-12-14T10:00", "end": "2026-12-14T11:00" } ] },
          { "id": "home", "title": "Home", "color": "#AA0000", "events": [
            { "id": "h1", "summary": "Trip", "start": "2026-12-15", "end": "2026-12-16", "allDay": true },
            { "id": "h4", "summary": "Early", "start": "2026-12-15T00:00", "end": "2026-12-15T01:00" },
            { "id": "h2", "summary": "Dinner", "start": "2026-12-13T19:00", "end": "2026-12-13T21:00" },
            { "id": "h3", "summary": "Dentist", "start": "2026-12-20T09:00", "end": "2026-12-20T10:00" } ] },
          { "id": "other", "title": "Other", "color": "#00AA00", "events": [
            { "id": "o1", "summary": "Hidden", "start": "2026-12-14T12:00", "end": "2026-12-14T13:00" } ] } ] }
        """;

    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    private static readonly DateTime Today = new(2026, 12, 14);

    /// <summary>
    /// Adds the group colour as six hex digits, so the calendar each activity came from is checked
    /// too.
    /// </summary>
    private static string Line(Activity a) =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} #{a.Group.Color:X6} {a.DisplayName}";

    private string Timeline(string timelineKey)
    {
        _data.File($"Plugins/ClientPlugins.Timelines.GoogleCalendar/Content/{timelineKey}.json", Account);
        // calendarsToShow leaves out the third calendar, and timelineKey stays fixed whatever key
        // the account file was written under.
        return _data.File("t.json", $$"""{ "type": "{{GoogleCalendarPlugin.TimelineTypeName}}", "timelineKey": "acct", "displayName": "G", "calendarsToShow": ["work", "home"] }""");
    }

    [Fact]
    public void Day_view_gives_the_shown_calendars_events_in_the_range()
    {
        var file = Timeline("acct");
        using var host = _data.Host(typeof(GoogleCalendarPlugin));

        var (result, error) = Assert.Single(host.LoadDayView(host.LoadTimeline(file), Today, Today.AddDays(1)));

        Assert.Null(error);
        // Night shift is cut to start at midnight and shows its location in parentheses. Hidden,
        // from the calendar that is not shown, is absent.
        Assert.Equal(
            ["14 00:00-14 02:00 Work #3366CC Night shift (Lab)", "14 00:00-15 00:00 Work #3366CC Holiday", "14 10:00-14 11:00 Work #3366CC Review"],
            result.Activities.Select(Line));
        Assert.All(result.Activities, a => Assert.IsType<SingleGroupActivity>(a));
    }

    [Fact]
    public void Day_view_of_an_unknown_account_reports_the_error_for_the_timeline()
    {
        var file = Timeline("someone-else");
        using var host = _data.Host(typeof(GoogleCalendarPlugin));

        var (result, error) = Assert.Single(host.LoadDayView(host.LoadTimeline(file), Today, Today.AddDays(1)));

        Assert.Null(result);
        // The missing account file surfaces as the base exception of the error paired with the
        // timeline, and no result is given.
        Assert.IsType<FileNotFoundException>(error.GetBaseException());
    }

    [Fact]
    public void Listing_gives_the_newest_day_first_each_by_end_time_and_follows_the_day_start_shift()
    {
        var file = Timeline("acct");
        using (var host = _data.Host(typeof(GoogleCalendarPlugin)))
        {
            // Across two days the later day comes first, and each day is ordered by end time,
            // latest first. Night shift is split at midnight and appears once on each day.
            Assert.Equal(
                ["14 00:00-15 00:00 Work #3366CC Holiday", "14 10:00-14 11:00 Work #3366CC Review", "14 00:00-14 02:00 Work #3366CC Night shift (Lab)",
                 "13 22:00-14 00:00 Work #3366CC Night shift (Lab)", "13 19:00-13 21:00 Home #AA0000 Dinner"],
                host.ListActivities(host.LoadTimeline(file), Today.AddDays(-1), Today).Select(Line));
        }

        // A four-hour day start shift makes each day run from 04:00 to 04:00 the next morning. It
        // is written before the second host is created.
        _data.File("settings.json", """{ "dayStartShift": "04:00" }""");
        using (var host = _data.Host(typeof(GoogleCalendarPlugin)))
        {
            // Holiday moves with the day boundary, and Early, at 00:00 the next morning, now
            // belongs to Today. Night shift ends at 02:00, so it falls to the previous day and
            // drops out.
            Assert.Equal(
                ["14 04:00-15 04:00 Work #3366CC Holiday", "15 00:00-15 01:00 Home #AA0000 Early", "14 10:00-14 11:00 Work #3366CC Review"],
                host.ListActivities(host.LoadTimeline(file), Today, Today).Select(Line));
        }
    }

    [Fact]
    public void Wizard_shows_a_failed_calendar_load_as_its_error_and_a_new_sign_in_clears_it()
    {
        var file = Timeline("someone-else");
        using var host = _data.Host(typeof(GoogleCalendarPlugin));
        var entry = host.TimelineTypes[GoogleCalendarPlugin.TimelineTypeName];

        // Edits an existing timeline: loading the view starts a background load of calendars for
        // an account that does not exist.
        var edit = (AddGoogleCalendarTimelineViewModel)entry.CreateViewModel();
        edit.State.EditedTimeline = host.LoadTimeline(file);
        edit.OnViewLoaded(false);
        // Waits up to five seconds because the load finishes on another thread.
        Assert.True(SpinWait.SpinUntil(() => edit.Error != null, 5000));
        Assert.IsType<FileNotFoundException>(edit.Error);
        Assert.False(edit.ConnectionSuccessful);

        var wizard = (AddGoogleCalendarTimelineViewModel)entry.CreateViewModel();
        var changed = new List<string>();
        // The handlers can run on the loading thread, so the shared list is locked both here and
        // when it is read.
        wizard.PropertyChanged += (_, e) => { lock (changed) changed.Add(e.PropertyName); };
        wizard.AuthorizeCommand.Execute();
        Assert.True(SpinWait.SpinUntil(() => wizard.ConnectionStatusVisible, 5000));
        lock (changed) Assert.Contains(nameof(wizard.ConnectionStatusVisible), changed);
        // Signing in created a new account file in the content folder; it is the one not named
        // someone-else.json.
        var account = Directory.GetFiles(_data.ContentDir(typeof(GoogleCalendarPlugin))).Single(f => Path.GetFileName(f) != "someone-else.json");

        // Corrupts that account so the next sign-in fails and sets Error.
        File.WriteAllText(account, "not an account");
        wizard.AuthorizeCommand.Execute();
        Assert.True(SpinWait.SpinUntil(() => wizard.Error != null, 5000));

        File.WriteAllText(account, Account);
        // Kept so the test can detect when a later sign-in replaces the list.
        var failedList = wizard.CalendarList;
        wizard.AuthorizeCommand.Execute();
        Assert.True(SpinWait.SpinUntil(() => wizard.CalendarList != failedList, 5000));
        Assert.Null(wizard.Error);
        Assert.True(wizard.ConnectionSuccessful);
        // The wizard lists every calendar on the account, including the one the timeline does not
        // show.
        Assert.Equal(["work", "home", "other"], wizard.CalendarList.Select(c => c.Id));
    }
}
