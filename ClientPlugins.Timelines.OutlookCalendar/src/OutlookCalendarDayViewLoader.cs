/*
 * Loads calendar events for a day view on a background work item and reports them through a
 * callback. Each timeline is loaded and reported on its own, so one failing calendar does not stop
 * the others from showing. LoadFor queries OutlookCalendarImporter over the exact requested local
 * time span. Folders are always empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }
        
        /// <summary>
        /// Returns at once; onLoadComplete runs on the worker thread, once for each timeline that
        /// loads or fails on its own. With timelines A and B where only B fails, it is called with
        /// {A: result} and no exception, then with {B: null} and B's exception.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
                                           {
                                               try
                                               {
                                                   foreach (var timeline in timelinesWithTimestamps.Keys)
                                                   {
                                                       // The per-timeline catch logs the error and reports
                                                       // a null result with the exception for that timeline
                                                       // only, then continues with the next key.
                                                       try
                                                       {
                                                           // The timeline cast happens inside the catch, so a
                                                           // timeline of another type is reported as a failure
                                                           // for that timeline.
                                                           onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => LoadFor((OutlookCalendarTimeline)timeline, fromLocalTime, toLocalTime)), null);
                                                       }
                                                       catch (Exception e)
                                                       {
                                                           ApplicationLog.WriteError(e);
                                                           onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                                                       }
                                                   }
                                               }
                                               catch (Exception e)
                                               {
                                                   ApplicationLog.WriteError(e);
                                                   onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                                               }
                                           });
        }

        /// <summary>
        /// Unlike the activity fetcher, this does not split the span into days: fromLocalTime and
        /// toLocalTime go straight to the importer. The day start shift is still read from a fresh
        /// settings snapshot.
        /// </summary>
        private DayViewLoadResult LoadFor(OutlookCalendarTimeline timeline, DateTime fromLocalTime, DateTime toLocalTime)
        {
            var activities = OutlookCalendarImporter.GetEvents(
                timeline.OutlookCalendars,
                timeline.UseCategories,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                fromLocalTime,
                toLocalTime,
                _globalAppSettings.GetSnapshot().GetDayStartShift());
            return new DayViewLoadResult(activities, Array.Empty<Folder>(), null);
        }
    }
}
