/*
 * Lists an Exchange calendar timeline's events as activities, one day at a time. Enumerate copies
 * any stored token into the shared credentials. It then walks the days from last to first and
 * works out each day's bounds from the day-start shift setting. It passes those bounds, entity
 * factories for the timeline, the injected calendar service and a decrypt method to
 * ExchangeCalendarImporter.GetEvents. Results are produced lazily, so no fetch runs until the
 * caller enumerates.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Async;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Office365CalendarIntegration.SSO;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Activity fetcher for timelines that must be ExchangeCalendarTimeline instances, since
    /// Enumerate casts without a check.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        /// <summary>
        /// Only its Decrypt method is used, and it is passed to the importer as a delegate.
        /// </summary>
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
            this.office365CalenderService = office365CalenderService;
        }

        /// <summary>
        /// This is an iterator: the cast, the credentials step and each day's fetch run only as the
        /// caller pulls items, and a caller that stops early skips the remaining days. With
        /// startDate 5 and endDate 7 the days fetched are 7, 6, then 5; if startDate exceeds
        /// endDate nothing is fetched.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var exchangeTimeline = (ExchangeCalendarTimeline)timeline;

            // A token stored on the timeline goes into the shared credentials first, so a listing
            // after a restart needs no new sign-in.
            if (exchangeTimeline.AccessToken != null) credentials.SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

            // One fetch per day, from endDate down to startDate, each over that day's shifted start
            // and end; a day's fetch finishes on the application thread before its activities are
            // yielded, newest end first.
            for (var date = endDate; date >= startDate; date--)
            {
                // Both bounds come from the same day number and the global DayStartShift, so each
                // fetch covers exactly one shifted day.
                var dayStart = WindowsDayStartShiftHelper.AsStartDateTime(date, globalAppSettings.DayStartShift);
                var dayEnd = WindowsDayStartShiftHelper.AsEndDateTime(date, globalAppSettings.DayStartShift);
                foreach (var activity in ApplicationThread.Current.Invoke<IEnumerable<Activity>>(() => ExchangeCalendarImporter.GetEvents(exchangeTimeline, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), dayStart, dayEnd, office365CalenderService, iIpe.Decrypt, globalAppSettings.DayStartShift)).OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
