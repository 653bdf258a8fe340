/*
 * Converts Exchange calendar entries for a date range into ManicTime activities, picking one of
 * two back ends from what the timeline holds. If the timeline has both stored properties it looks
 * up, the legacy Exchange web service is queried with the stored user name and the decrypted
 * password. Otherwise, if the timeline has an access token, the Office 365 service is queried and
 * the mailbox time zone is fetched. Both paths widen the query with day offsets from the constant
 * table, then filter each item and map it into a new activity. All activities from one call share
 * a single Exchange group, and the caller's factories create both the group and the activities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Colors;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Returns the activities for the range from..to, or throws if the timeline has neither
        /// both stored properties nor an access token. The Office 365 calls block on Result, so the
        /// caller waits for both network round trips.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift
        )
        {
            if (timeline.Properties.TryGetValue(ResourceStrings.GetString(11021), out var p) &&
                timeline.Properties.TryGetValue(ResourceStrings.GetString(10387), out var u))
            {
                // The value under the first key is decrypted just before the call, and the range
                // is widened by day offsets from the constant table. GetLegacyActivity later drops
                // timed items that fall outside from..to.
                var result = ExchangeCalendarService.GetCalendarItems(
                    (string)u,
                    decryptPassword((string)p),
                    from.AddDays(ConstantTables.GetDouble(0)),
                    to.AddDays(ConstantTables.GetDouble(1))
                );

                return GetLegacyActivity(
                    getNewActivity,
                    getNewGroup,
                    result.ToArray(),
                    from,
                    to,
                    dayStartShift
                );
            }
            else if (timeline.AccessToken != null)
            {
                var result = office365CalenderService.GetCalendarItems(
                    from.AddDays(ConstantTables.GetDouble(0)), to.AddDays(ConstantTables.GetDouble(1)),
                    timeline
                ).Result;

                // The time zone is fetched in a second blocking call. GetActivity needs it to
                // place item times, and looks it up as a system time zone id.
                var timeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;

                return GetActivity(
                    getNewActivity,
                    getNewGroup,
                    result, from, to,
                    dayStartShift, timeZone
                );
            }

            // Reached only when no credentials of either kind are stored on the timeline.
            throw new Exception(ResourceStrings.GetString(10404));
        }

        private static Activity[] GetActivity(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItem[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift,
            Office365TimeZone outlookTimezone
        )
        {
            var result = new List<Activity>();
            // One group is created per call and shared by every returned activity. Its SourceId
            // and DisplayName are both Exchange, and its color is RGB 0, 188, 242.
            var group = getNewGroup();
            group.DisplayName = "Exchange";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(0, 188, 242);
            group.SourceId = "Exchange";

            // TimeZoneInfo.FindSystemTimeZoneById throws if the mailbox zone id is not a system
            // zone known on this machine, so the whole call fails.
            var winTimeZone = TimeZoneInfo.FindSystemTimeZoneById(outlookTimezone.TimeZone);
            for (int i = 0; i < calendarItems.Length; i++)
            {
                var item = calendarItems[i];
                // An all-day item is kept only if its start equals from after the day-start shift.
                // All-day items from other days, returned because of the widened query, are
                // skipped.
                if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                {
                    continue;
                }

                var start = from.GetShiftedTime(dayStartShift);
                var end = to.GetShiftedTime(dayStartShift);

                // A timed item whose GetTimes result is null is skipped. All-day items go on even
                // with a null result, because their times come from from and to instead.
                var times = CalendarItemService.GetTimes(item, winTimeZone, start, end);

                if (!item.IsAllDay && null == times)
                {
                    continue;
                }

                var newActivity = getNewActivity();
                newActivity.SourceId = item.Id;

                // For example, subject Standup, location Room 1 and categories Team and Daily give
                // "Standup at Room 1 [Team, Daily]". With no categories, the location part keeps
                // its trailing space.
                newActivity.DisplayName = item.Subject +
                                          (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" at {item.Location.DisplayName} ")
                                          + (item.Categories != null && item.Categories.Count > 0
                                              ? $"[{string.Join(", ", item.Categories)}]"
                                              : "");

                newActivity.Group = group;
                var subject = item.Subject;
                newActivity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(newActivity.DisplayName, subject);

                // An all-day activity covers the whole unshifted range from..to and is marked not
                // active, while a timed one takes the times computed by GetTimes.
                if(item.IsAllDay)
                {
                    newActivity.StartTime = from;
                    newActivity.IsActive = false;
                    newActivity.EndTime = to;
                }else
                {
                    newActivity.StartTime = times.StartTime;
                    newActivity.EndTime = times.EndTime;
                }

                newActivity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(newActivity.DisplayName, subject);
                result.Add(newActivity);
            }

            return result.ToArray();
        }

        private static Activity[] GetLegacyActivity(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift
        )
        {
            var result = new List<Activity>();
            var group = getNewGroup();
            group.DisplayName = "Exchange";
            group.Color = ColorHelper.RgbValuesToColor(0, 188, 242);
            group.SourceId = "Exchange";
            group.DisplayKey = group.DisplayName;

            for (int i = 0; i < calendarItems.Length; i++)
            {
                var item = calendarItems[i];
                // The legacy service's times are converted to local time before comparing, so the
                // all-day check matches the one in GetActivity.
                if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToLocalTime())
                {
                    continue;
                }

                // Timed items of the widened query that lie wholly outside the requested range are
                // dropped, as the Office 365 path drops items with no times in the window.
                if (!item.IsAllDayEvent && (item.Start.ToLocalTime() >= to || item.End.ToLocalTime() <= from))
                {
                    continue;
                }

                var newActivity = getNewActivity();

                newActivity.SourceId = item.ItemId.Id;
                newActivity.DisplayName = item.Subject +
                                          (string.IsNullOrEmpty(item.Location) ? "" : $" at {item.Location} ")
                                          + (item.Categories == null || item.Categories.Length == 0
                                              ? ""
                                              : $"[{string.Join(", ", item.Categories)}]");

                newActivity.Group = group;
                var subject = item.Subject;
                newActivity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(newActivity.DisplayName, subject);

                if (item.IsAllDayEvent)
                {
                    newActivity.StartTime = from;
                    newActivity.IsActive = false;
                    newActivity.EndTime = to;
                }else
                {
                    // Times are clamped to from..to. For example, an item from 08:00 to 10:00 with
                    // from at 09:00 and to at 17:00 becomes 09:00 to 10:00.
                    newActivity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                    newActivity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                }

                newActivity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(newActivity.DisplayName, subject);
                result.Add(newActivity);
            }

            return result.ToArray();
        }
    }
}
