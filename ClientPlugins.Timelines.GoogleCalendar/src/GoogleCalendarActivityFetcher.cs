/*
 * Supplies Google Calendar events as activities for a range of day numbers, working from the
 * newest day back to the oldest. For each day it turns the day number into a start and end time
 * using the day-start shift, asks the importer for that window's events, and yields them
 * latest-ending first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Constants;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GoogleCalendarImporter _googleCalendarImporter;
		private readonly GlobalAppSettings _globalAppSettings;

		public GoogleCalendarActivityFetcher(
			ITimelineEntityFactory timelineEntityFactory,
			GoogleCalendarImporter googleCalendarImporter,
			GlobalAppSettings globalAppSettings
			)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_googleCalendarImporter = googleCalendarImporter;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// This is an iterator, so nothing runs, not even the settings read, until the caller
		/// starts enumerating. Days are then fetched one at a time as items are pulled. If
		/// startDate is greater than endDate, nothing is yielded.
		/// </summary>
		public IEnumerable<Activity> Enumerate(
			Timeline timeline,
			int startDate,
			int endDate,
			string query,
			DefaultNodeBehavior defaultNodeBehavior)
		{
			// Read once per enumeration, so every day in the range uses the same shift.
			var dayStartShift = _globalAppSettings.GetSnapshot()
				.GetDayStartShift();

			// Counts down, so with startDate 5 and endDate 7 the days are queried in the order 7,
			// 6, 5.
			for (int date = endDate; date >= startDate; date--)
			{
				// These factories are handed to the importer so that the groups and events it
				// builds are created for this timeline.
				Group DefaultCalendarsFolder() => _timelineEntityFactory.Create<Group>(timeline);
				Activity DefaultCalendarEvent() => _timelineEntityFactory.Create<Activity>(timeline);
				// The timeline must be a GoogleCalendarTimeline; any other type makes the cast
				// throw during enumeration.
				var activities = _googleCalendarImporter.GetEvents(
					((GoogleCalendarTimeline)timeline).TimelineKey,
					DefaultCalendarsFolder,
					DefaultCalendarEvent,
					((GoogleCalendarTimeline)timeline).CalendarsToShow,
					WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift),
					WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift));

				// Sorting each day's events newest-first matches the descending order of the day
				// loop.
				foreach (var activity in activities.OrderByDescending(a => a.EndTime))
				{
					yield return activity;
				}
			}
		}
	}
}
