// Stands in for the Office 365 calendar client and its server. The mailbox is the file
// office365-calendar.json in the calendar plug-in's content folder:
//   { "timeZone": "<the mailbox's time zone id>", "accessTokens": [ "<a token the server accepts>" ],
//     "events": [ { "id": "...", "subject": "...", "location": { "displayName": "..." },
//                   "categories": [ "..." ], "isAllDay": false,
//                   "start": { "dateTime": "2026-12-14T09:00:00" }, "end": { "dateTime": "..." } } ] }
// Event times are clock times in the mailbox's time zone, as the server gives them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar.Models
{
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}

namespace ManicTime.Office365Calendar
{
    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public static class CalendarItemService
    {
        /// <summary>The item's times in local time, clipped to [start, end]; null when nothing is left.</summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime start, DateTime end)
        {
            var itemStart = TimeZoneInfo.ConvertTime(item.Start.DateTime, mailboxTimeZone, TimeZoneInfo.Local);
            var itemEnd = TimeZoneInfo.ConvertTime(item.End.DateTime, mailboxTimeZone, TimeZoneInfo.Local);
            var times = new CalendarItemTimes
            {
                StartTime = itemStart > start ? itemStart : start,
                EndTime = itemEnd < end ? itemEnd : end,
            };
            return times.StartTime < times.EndTime ? times : null;
        }
    }

    public class DataAccessApi(PluginContext pluginContext)
    {
        /// <summary>The mailbox's items that overlap [from, to] (local times).</summary>
        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var mailbox = await ReadMailbox(accessToken);
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(mailbox.TimeZone);
            return mailbox.Events
                .Where(e => TimeZoneInfo.ConvertTime(e.Start.DateTime, timeZone, TimeZoneInfo.Local) <= to
                            && TimeZoneInfo.ConvertTime(e.End.DateTime, timeZone, TimeZoneInfo.Local) >= from)
                .ToArray();
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            return new Office365TimeZone { TimeZone = (await ReadMailbox(accessToken)).TimeZone };
        }

        private async Task<Mailbox> ReadMailbox(string accessToken)
        {
            var file = Path.Combine(pluginContext.ContentDir, "office365-calendar.json");
            var mailbox = JsonConvert.DeserializeObject<Mailbox>(await File.ReadAllTextAsync(file));
            if (accessToken == null || !mailbox.AccessTokens.Contains(accessToken))
            {
                throw new HttpRequestException("401 (Unauthorized): the access token is not valid", null, HttpStatusCode.Unauthorized);
            }

            return mailbox;
        }

        private class Mailbox
        {
            public string TimeZone { get; set; }
            public List<string> AccessTokens { get; set; } = new();
            public List<CalendarItem> Events { get; set; } = new();
        }
    }
}
