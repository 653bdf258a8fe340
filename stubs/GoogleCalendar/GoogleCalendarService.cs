// Stands in for the Google Calendar client and its server. Each account (a timeline key) is the
// file <content folder>/<timeline key>.json:
//   { "calendars": [ { "id": "...", "title": "...", "color": "#RRGGBB",
//       "events": [ { "id": "...", "summary": "...", "location": "...", "description": "...",
//                     "start": "2026-12-14T09:00", "end": "2026-12-14T10:00", "allDay": false } ] } ] }
// An all-day event's start and end are dates, its end the day after its last. Signing in is a
// plain stand-in: it makes the account file of a new key and reaches no server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Shared.GoogleCalendar;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using ManicTime.GoogleCalendar;
using Newtonsoft.Json;

namespace ManicTime.GoogleCalendar
{
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    /// <summary>The events of one calendar.</summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }
}

namespace ClientPlugins.Shared.GoogleCalendar
{
    internal class Account
    {
        public List<AccountCalendar> Calendars { get; set; } = new();
    }

    internal class AccountCalendar
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Color { get; set; }
        public List<AccountEvent> Events { get; set; } = new();
    }

    internal class AccountEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public string Start { get; set; }
        public string End { get; set; }
        public bool AllDay { get; set; }
    }
}

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarListItem
    {
        public string Id { get; set; }
        public bool IsChecked { get; set; }
    }

    public class GoogleCalendarService(string contentDir)
    {
        /// <summary>For each requested calendar, its events overlapping [from, to); one that only touches it is left out.</summary>
        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            var account = await ReadAccount(timelineKey);
            return (calendarIds ?? Array.Empty<string>())
                .Select(id => account.Calendars.FirstOrDefault(c => c.Id == id))
                .Where(calendar => calendar != null)
                .Select(calendar => new CalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Title,
                    Color = int.Parse(calendar.Color.TrimStart('#'), NumberStyles.HexNumber),
                    CalendarEvents = calendar.Events
                        .Select(e => new CalendarEvent
                        {
                            Id = e.Id,
                            Summary = e.Summary,
                            Location = e.Location,
                            Description = e.Description,
                            IsAllDay = e.AllDay,
                            StartTime = DateTimeOffset.Parse(e.Start, CultureInfo.InvariantCulture),
                            EndTime = DateTimeOffset.Parse(e.End, CultureInfo.InvariantCulture),
                        })
                        .Where(e => e.StartTime.DateTime < to && e.EndTime.DateTime > from)
                        .ToArray(),
                })
                .ToArray();
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var account = await ReadAccount(timelineKey);
            return account.Calendars.Select(c => new GoogleCalendarListItem { Id = c.Id }).ToArray();
        }

        /// <summary>Signs in the account of the key: a new key gets an empty account.</summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var file = AccountFile(timelineKey);
            if (!File.Exists(file))
            {
                await File.WriteAllTextAsync(file, JsonConvert.SerializeObject(new Account()), cancellationToken);
            }

            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = "stand-in", ClientSecret = "stand-in" },
            });
            return new UserCredential(flow, timelineKey, new TokenResponse { AccessToken = timelineKey });
        }

        private string AccountFile(string timelineKey) => Path.Combine(contentDir, timelineKey + ".json");

        private async Task<Account> ReadAccount(string timelineKey) =>
            JsonConvert.DeserializeObject<Account>(await File.ReadAllTextAsync(AccountFile(timelineKey)));
    }
}
