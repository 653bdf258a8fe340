/*
 * Turns events from the calendar service into timeline activities, with one group per calendar.
 * GetEvents waits for the service's fetch to finish and builds a group from each calendar's id,
 * title and color through the supplied factory. It then filters and maps that calendar's events
 * into activities that point back to that group. Timed events are clipped to the requested range,
 * and all-day events that overlap it are stretched to cover all of it. The day-start shift from
 * global settings sets the day boundaries that the all-day check uses.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
{
    private readonly GoogleCalendarService _googleCalendarService = googleCalendarService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;

    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // Reading Result blocks the caller until the fetch completes, so GetEvents stays
        // synchronous for its callers.
        var calendarEventGroups = _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds)
            .Result;

        return calendarEventGroups.SelectMany(
                calendarEventGroup =>
                {
                    var group = createGroup();
                    group.SourceId = calendarEventGroup.Id;
                    group.DisplayName = calendarEventGroup.Title;
                    group.Color = calendarEventGroup.Color;
                    // The display key is the calendar title, not its source id.
                    group.DisplayKey = group.DisplayName;

                    // The settings snapshot is read again for each calendar group, so every group
                    // uses the day-start shift current at that moment.
                    var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

                    // Timed events always pass. An all-day event is kept when it overlaps the
                    // range: it starts before the shifted day of "to" and ends after the shifted
                    // day of "from".
                    return calendarEventGroup.CalendarEvents
                        .Where(
                            a =>
                                !a.IsAllDay ||
                                (DateTimeHelper.FromUnshiftedDateTime(a.StartTime.DateTime) <
                                 to.AsStartDate(dayStartShift) &&
                                 DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime) >
                                 from.AsStartDate(dayStartShift)))
                        .Select(
                            a =>
                            {
                                var calendarEvent = createActivity();
                                // Prefixing the group's GroupId keeps the source ids of calendars
                                // apart when they share an event id, e.g. group "G" and event "E"
                                // give "G_E".
                                calendarEvent.SourceId = $"{group.GroupId}_{a.Id}";
                                // A location is added in parentheses, e.g. "Standup" at "Room 2"
                                // becomes "Standup (Room 2)". A null or empty location leaves the
                                // summary unchanged.
                                calendarEvent.DisplayName = a.Summary +
                                                               (string.IsNullOrEmpty(a.Location)
                                                                   ? ""
                                                                   : $" ({a.Location})");


                                string? description = a.Description;

                                calendarEvent.TooltipDescription =
                                    calendarEvent.DisplayName.GetPluginTooltipDescription(description);
                                calendarEvent.DetailsDescription =
                                    calendarEvent.DisplayName.GetPluginDetailsDescription(description);
                                calendarEvent.Group = group;

                                if (a.IsAllDay)
                                {
                                    // All-day events ignore their own dates and fill the whole
                                    // requested range, marked active.
                                    calendarEvent.StartTime = from;
                                    calendarEvent.EndTime = to;
                                    calendarEvent.IsActive = true;
                                }
                                else
                                {
                                    // A timed event keeps its own times but is clamped to the
                                    // range. For example, with from 09:00 and to 17:00, an event
                                    // from 08:30 to 09:30 becomes 09:00 to 09:30.
                                    calendarEvent.StartTime = (from <= a.StartTime.DateTime
                                        ? a.StartTime.DateTime
                                        : from);
                                    calendarEvent.EndTime = (to >= a.EndTime.DateTime
                                            ? a.EndTime.DateTime
                                            : to);
                                }

                                return calendarEvent;
                            });
                })
            .ToArray();
    }
}
