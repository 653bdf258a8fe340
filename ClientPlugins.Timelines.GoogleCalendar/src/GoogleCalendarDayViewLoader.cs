/*
 * Loads Google Calendar events for the day view inside a work item queued through ThreadHelper,
 * and reports them timeline by timeline. Each timeline's events for the requested local-time range
 * are fetched through the importer. They are sent to the callback in a one-entry dictionary, so
 * the callback runs once per timeline rather than once for the whole batch. A failure on one
 * timeline is reported with a null result and does not stop the remaining timelines from loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Shared.GoogleCalendar;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Configuration.Definition;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Constants;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GoogleCalendarImporter _googleCalendarImporter;

		public GoogleCalendarDayViewLoader(
			ITimelineEntityFactory timelineEntityFactory,
			GoogleCalendarImporter googleCalendarImporter)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_googleCalendarImporter = googleCalendarImporter;
		}

		/// <summary>
		/// Results arrive through onLoadComplete from inside the queued work item. The callback
		/// must therefore handle being invoked several times for a single call.
		/// </summary>
		public void BeginLoad(
			Dictionary<Timeline, object> timelinesWithTimestamps,
			DateTime fromLocalTime,
			DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					// Only the keys are used, and every timeline is loaded with the same time
					// range.
					foreach(var timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							Group DefaultCalendarsFolder() => _timelineEntityFactory.Create<Group>(timeline);
							Activity DefaultCalendarEvent() => _timelineEntityFactory.Create<Activity>(timeline);
							// A timeline that is not a GoogleCalendarTimeline throws here, and the
							// catch below reports it.
							var activities = _googleCalendarImporter.GetEvents(
								((GoogleCalendarTimeline)timeline).TimelineKey,
								DefaultCalendarsFolder,
								DefaultCalendarEvent,
								((GoogleCalendarTimeline)timeline).CalendarsToShow,
								fromLocalTime,
								toLocalTime);

							// The events are returned with an empty folder list, and the result's
							// third argument is null.
							onLoadComplete(
								new[] { timeline }.ToDictionary(
									a => a,
									a => new DayViewLoadResult(
										activities,
										Array.Empty<Folder>(),
										null)),
								null);
						}
						catch (Exception e)
						{
							// The exception is passed with a null result for this timeline only,
							// and the loop then continues with the next timeline.
							onLoadComplete(
								new[] { timeline }.ToDictionary(
									a => a,
									a => (DayViewLoadResult)null),
								e);
						}
					}
				}
				catch (Exception e)
				{
					// This runs only if something outside the per-timeline handling throws. It
					// reports a null result for every timeline in the input, including any already
					// reported above.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(
						a => a,
						a => (DayViewLoadResult)null), e);
				}
			});
		}
	}
}
