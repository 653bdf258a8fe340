/*
 * Checks the Exchange calendar plug-in against mailbox files on disk. One set of tests reads an
 * Office 365 style mailbox whose times are written as Tokyo wall-clock time; the other reads a
 * legacy mailbox with UTC times and a user name and password. Each test first writes the mailbox
 * file and the timeline file through the shared TestData, then creates a host for the plug-in, so
 * both files exist when the host loads them. Results are compared as text lines built by Line, so
 * order, clamping, names and the active flag are all checked at once.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Office365Calendar;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Xunit;

namespace Plugins.Tests;

public class ExchangeCalendarTests : IDisposable
{
    /// <summary>
    /// The fixed day every test works in. Mailbox events are placed relative to it, so the expected
    /// lines depend only on day of month and local clock time.
    /// </summary>
    private static readonly DateTime Today = new(2026, 12, 14);
    /// <summary>
    /// This IANA id is the same one the Office 365 mailbox file names as its timeZone, so times
    /// written with InTokyo read back as the same instants.
    /// </summary>
    private static readonly TimeZoneInfo Tokyo = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");

    private readonly TestData _data = new();

    public void Dispose() => _data.Dispose();

    private string ContentDir => _data.ContentDir(typeof(ExchangeCalendarPlugin));

    /// <summary>A local time as the mailbox in Tokyo gives it.</summary>
    private static string InTokyo(DateTime local) => TimeZoneInfo.ConvertTime(local, TimeZoneInfo.Local, Tokyo).ToString("s");

    /// <summary>
    /// Turns a local time into a UTC timestamp with a Z suffix, the form the legacy mailbox items
    /// carry.
    /// </summary>
    private static string Utc(DateTime local) => local.ToUniversalTime().ToString("s") + "Z";

    /// <summary>
    /// Packs an activity into one comparable string: day of month and time of both ends, group and
    /// activity names, and whether it is active. All-day items are expected to come out inactive.
    /// </summary>
    private static string Line(Activity a) =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.Group.DisplayName} {a.DisplayName} {(a.IsActive ? "active" : "inactive")}";

    /// <summary>
    /// Writes the Office 365 mailbox, which lists only tok-1, into the plug-in's content folder,
    /// then writes a timeline file carrying the given token and returns its path. Events 3 and 4
    /// are all-day, with 4 starting the day before Today; event 2 crosses midnight into Today;
    /// event 5 lies on the next day. For example, on a machine set to UTC, Today 09:00 is written
    /// as 18:00 Tokyo time.
    /// </summary>
    private string Office365Timeline(string accessToken)
    {
        _data.File(Path.Combine(ContentDir, "office365-calendar.json"), $$"""
            { "timeZone": "Asia/Tokyo", "accessTokens": ["tok-1"], "events": [
              { "id": "1", "subject": "Standup", "location": { "displayName": "Room 2" }, "categories": ["A", "B"],
                "start": { "dateTime": "{{InTokyo(Today.AddHours(9))}}" }, "end": { "dateTime": "{{InTokyo(Today.AddHours(9.5))}}" } },
              { "id": "2", "subject": "Night", "start": { "dateTime": "{{InTokyo(Today.AddHours(-1))}}" }, "end": { "dateTime": "{{InTokyo(Today.AddHours(1))}}" } },
              { "id": "3", "subject": "Holiday", "isAllDay": true, "start": { "dateTime": "2026-12-14T00:00:00" }, "end": { "dateTime": "2026-12-15T00:00:00" } },
              { "id": "4", "subject": "Conference", "isAllDay": true, "start": { "dateTime": "2026-12-13T00:00:00" }, "end": { "dateTime": "2026-12-15T00:00:00" } },
              { "id": "5", "subject": "Tomorrow", "start": { "dateTime": "{{InTokyo(Today.AddHours(33))}}" }, "end": { "dateTime": "{{InTokyo(Today.AddHours(34))}}" } } ] }
            """);
        // validUntilUtc is set a year ahead so the token stays valid throughout the test.
        return _data.File("t.json", $$"""
            { "type": "{{ExchangeCalendarLoaderPluginConstants.TimelineTypeName}}", "timelineKey": "ex", "displayName": "Mail",
              "accessToken": "{{accessToken}}", "validUntilUtc": "{{DateTime.UtcNow.AddYears(1):o}}", "serializedTokenCache": [1, 2, 3], "serializedTokenCacheFormat": "MsalV3" }
            """);
    }

    /// <summary>
    /// Writes the legacy mailbox with its user name and password, then a timeline whose numbered
    /// properties carry the given password and the same user name. A password that differs from the
    /// mailbox's makes the load fail.
    /// </summary>
    private string LegacyTimeline(string password)
    {
        _data.File("ews-mailbox.json", $$"""
            { "userName": "ann@example.com", "password": "s3cret", "items": [
              { "itemId": { "id": "i1" }, "subject": "Planning", "location": "Room 5", "categories": ["Team"], "start": "{{Utc(Today.AddHours(8))}}", "end": "{{Utc(Today.AddHours(9))}}" },
              { "itemId": { "id": "i2" }, "subject": "Late call", "start": "{{Utc(Today.AddHours(22))}}", "end": "{{Utc(Today.AddHours(25))}}" },
              { "itemId": { "id": "i3" }, "subject": "Day off", "isAllDayEvent": true, "start": "{{Utc(Today)}}", "end": "{{Utc(Today.AddDays(1))}}" },
              { "itemId": { "id": "i4" }, "subject": "Trip", "isAllDayEvent": true, "start": "{{Utc(Today.AddDays(-1))}}", "end": "{{Utc(Today.AddDays(1))}}" },
              { "itemId": { "id": "i5" }, "subject": "Tomorrow", "start": "{{Utc(Today.AddHours(33))}}", "end": "{{Utc(Today.AddHours(34))}}" } ] }
            """);
        return _data.File("legacy.json", $$"""
            { "type": "{{ExchangeCalendarLoaderPluginConstants.TimelineTypeName}}", "timelineKey": "ex", "displayName": "Legacy",
              "properties": { "11021": "{{password}}", "10387": "ann@example.com" } }
            """);
    }

    [Fact]
    public void Office365_day_view_gives_the_days_meetings_at_local_times()
    {
        var file = Office365Timeline("tok-1");
        using var host = _data.Host(typeof(ExchangeCalendarPlugin));

        // LoadDayView yields one (result, error) pair per loaded timeline; Assert.Single also
        // checks that only this timeline was loaded.
        var (result, error) = Assert.Single(host.LoadDayView(host.LoadTimeline(file), Today, Today.AddDays(1)));

        Assert.Null(error);
        // After the Tokyo conversion, Standup comes back at 09:00 local. Night is cut to start at
        // midnight, and Holiday spans the whole day as inactive. Conference, which began the day
        // before, and Tomorrow are left out.
        Assert.Equal(
            ["14 09:00-14 09:30 Exchange Standup at Room 2 [A, B] active", "14 00:00-14 01:00 Exchange Night active", "14 00:00-15 00:00 Exchange Holiday inactive"],
            result.Activities.Select(Line));
    }

    [Fact]
    public void Office365_listing_fetches_each_day_newest_first_and_a_refused_token_gives_nothing()
    {
        var file = Office365Timeline("tok-1");
        using var host = _data.Host(typeof(ExchangeCalendarPlugin));

        // The range covers two days, and the next day's Tomorrow comes first. Within Today the
        // lines are ordered by end time, latest first: Holiday ends at midnight, Standup at 09:30,
        // Night at 01:00.
        Assert.Equal(
            ["15 09:00-15 10:00 Exchange Tomorrow active",
             "14 00:00-15 00:00 Exchange Holiday inactive", "14 09:00-14 09:30 Exchange Standup at Room 2 [A, B] active", "14 00:00-14 01:00 Exchange Night active"],
            host.ListActivities(host.LoadTimeline(file), Today, Today.AddDays(1)).Select(Line));

        // A timeline whose token the mailbox does not list loads no day view at all, not even an
        // error pair.
        Assert.Empty(host.LoadDayView(host.LoadTimeline(Office365Timeline("tok-2")), Today, Today.AddDays(1)));
    }

    [Fact]
    public void Legacy_day_view_clamps_items_to_the_day_and_keeps_all_day_items_on_their_first_day()
    {
        var file = LegacyTimeline("s3cret");
        using var host = _data.Host(typeof(ExchangeCalendarPlugin));

        var (result, error) = Assert.Single(host.LoadDayView(host.LoadTimeline(file), Today, Today.AddDays(1)));

        Assert.Null(error);
        // Times arrive in UTC and show in local time. Late call runs to 01:00 the next day and is
        // cut at midnight. Trip, which begins the previous day, is dropped while Day off stays.
        Assert.Equal(
            ["14 08:00-14 09:00 Exchange Planning at Room 5 [Team] active", "14 22:00-15 00:00 Exchange Late call active", "14 00:00-15 00:00 Exchange Day off inactive"],
            result.Activities.Select(Line));
    }

    [Fact]
    public void Legacy_wrong_password_fails_with_the_find_error()
    {
        using var host = _data.Host(typeof(ExchangeCalendarPlugin));
        // Calls the importer directly rather than through the host, so the failure reaches the
        // test as an exception.
        var timeline = (ExchangeCalendarTimeline)host.LoadTimeline(LegacyTimeline("wrong"));

        var error = Assert.ThrowsAny<Exception>(() => ExchangeCalendarImporter.GetEvents(
            timeline, () => new Group(), () => new SingleGroupActivity(), Today, Today.AddDays(1), null, p => p, TimeSpan.Zero));

        Assert.Contains("ErrorAccessDenied", error.Message);
    }

    [Fact]
    public void Credentials_come_from_the_timeline_and_a_bad_date_reads_as_expired()
    {
        var credentials = new Office365Credentials();
        var timeline = new ExchangeCalendarTimeline(null, "type", "generic", t => "Mail")
        {
            AccessToken = "tok-1", ValidUntilUtc = "2027-01-01T00:00:00Z", SerializedTokenCache = [1, 2, 300], SerializedTokenCacheFormat = "MsalV3",
        };

        // Copies the token, expiry, cache bytes and format from the timeline. The expiry string is
        // parsed, and 300 in the cache comes back as 44, its low byte (300 − 256).
        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        Assert.Equal(("tok-1", new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero), "MsalV3"), (credentials.AccessToken, credentials.ValidUntilUtc, credentials.SerializedTokenCacheFormat));
        Assert.Equal(new byte[] { 1, 2, 44 }, credentials.SerializedTokenCache);

        timeline.ValidUntilUtc = "next year";
        credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
        // An expiry string that does not parse leaves MinValue, which is earlier than any real
        // time.
        Assert.Equal(DateTimeOffset.MinValue, credentials.ValidUntilUtc);
    }

    [Fact]
    public async Task Token_valid_for_more_than_two_minutes_is_used_without_renewal()
    {
        // Called only to write the mailbox file; the returned timeline path is not used.
        Office365Timeline("tok-1");
        // The expiry is three minutes away, just over the two-minute margin the test name gives.
        var credentials = new Office365Credentials(DateTimeOffset.UtcNow.AddMinutes(3), "tok-1", "ann@example.com", null);
        var service = new Office365CalendarService(credentials, new Office365Authentication(credentials), new TimelinesMessageClient(_ => { }),
            new DataAccessApi(new PluginContext { ContentDir = ContentDir }));

        // The range runs from two days before Today to two days after, so all five mailbox events
        // come back. The unchanged AccessToken then shows that no renewal took place.
        Assert.Equal(5, (await service.GetCalendarItems(Today.AddDays(-2), Today.AddDays(2))).Length);
        Assert.Equal("tok-1", credentials.AccessToken);
    }
}
