using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Async;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Office365CalendarIntegration.SSO;
using System.Collections.Generic;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Supplies a user's online calendar meetings as activities for a timeline listing over a date
    /// range.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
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
        /// Lazy iterator: nothing is fetched until the caller starts enumerating.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Entity creation runs on the application thread. The icons are read from freshly
            // created Group and Activity entities so meetings carry the timeline's own icons.
            NoteIcon? noteIcon = ApplicationThread.Current.Invoke(() => timelineEntityFactory.Create<Group>(timeline).NoteIcon);
            SpecialIcon? specialIcon = ApplicationThread.Current.Invoke(() => timelineEntityFactory.Create<Activity>(timeline).SpecialIcon);

            // A missing icon becomes the enum default before the cast to IconName. The whole fetch
            // finishes on the application thread before the first activity is yielded.
            foreach (var activity in ApplicationThread.Current.Invoke<IEnumerable<Activity>>(() => ExchangeCalendarService.GetActivities(iIpe, credentials, startDate, endDate, office365CalenderService, globalAppSettings.DayStartShift, (IconName)noteIcon.GetValueOrDefault(), (IconName)specialIcon.GetValueOrDefault())))
                yield return activity;
        }
    }
}
