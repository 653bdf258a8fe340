/*
 * Streams calendar events as activities for a range of day numbers, newest day first. For each day
 * it builds that day's local time window from the current day start shift, asks
 * OutlookCalendarImporter for the events of the timeline's calendars in that window, and yields
 * them by descending end time. The factory is passed as delegates, so groups and activities are
 * created bound to the timeline being read.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }
        
        /// <summary>
        /// This is a lazy iterator: settings are read and the importer is called only as the caller
        /// enumerates. If startDate is greater than endDate, nothing is yielded.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walks days downward, so with startDate 3 and endDate 5 the days are 5, 4, 3.
            for (var date = endDate; date >= startDate; date--)
            {
                // A timeline of any other type throws InvalidCastException here, on the first day
                // read.
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                var outlookEvents = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    () => _timelineEntityFactory.Create<Group>(timeline),
                    () => _timelineEntityFactory.Create<Activity>(timeline),
                    WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
                    WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift),
                    dayStartShift);

                var activities = outlookEvents.OrderByDescending(a => a.EndTime);
                foreach (var activity in activities)
                {
                    yield return activity;
                }
            }
        }
    }
}
