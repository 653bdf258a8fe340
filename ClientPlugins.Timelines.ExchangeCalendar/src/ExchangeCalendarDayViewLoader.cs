/*
 * Loads Exchange calendar events for a day view in the background. BeginLoad queues one work item
 * that visits each requested timeline in turn. For each one it copies any stored token into the
 * shared credentials and runs ExchangeCalendarImporter.GetEvents on the application thread for the
 * whole requested range. It reports that timeline through the callback before moving on to the
 * next.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Async;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using Office365CalendarIntegration.SSO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Day view counterpart of ExchangeCalendarActivityFetcher with the same dependencies; each
    /// timeline passed in must be an ExchangeCalendarTimeline instance, since the keys are cast
    /// without a check.
    /// </summary>
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
            this.office365CalenderService = office365CalenderService;
        }

        /// <summary>
        /// Returns as soon as the work is queued. onLoadComplete is then invoked once per timeline
        /// from the queued work, with a null exception each time, and it is never invoked if the
        /// dictionary is empty.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(delegate
            {
                foreach (var key in timelinesWithTimestamps.Keys)
                {
                    var timeline = (ExchangeCalendarTimeline)key;

                    // A token stored on the timeline goes into the shared credentials first, so a
                    // load after a restart needs no new sign-in.
                    if (timeline.AccessToken != null) credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

                    // Unlike the fetcher, one call covers fromLocalTime to toLocalTime with no
                    // per-day split, and the entity factories are created for the original key
                    // object.
                    Activity[] activities = ApplicationThread.Current.Invoke<Activity[]>(() => ExchangeCalendarImporter.GetEvents(timeline, () => timelineEntityFactory.Create<Group>(key), () => timelineEntityFactory.Create<Activity>(key), fromLocalTime, toLocalTime, office365CalenderService, iIpe.Decrypt, globalAppSettings.DayStartShift));

                    // Each timeline is reported on its own, with its activities and an empty
                    // folder array.
                    var results = new[] { key }.ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[0], null));
                    // Results arrive one timeline at a time, so the callback must handle several
                    // calls for a single load.
                    onLoadComplete(results, null);
                }
            });
        }
    }
}
