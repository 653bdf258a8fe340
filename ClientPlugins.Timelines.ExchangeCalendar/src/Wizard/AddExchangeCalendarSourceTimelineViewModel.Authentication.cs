/*
 * Finishes the Exchange calendar wizard step. It refuses if the access check failed. Otherwise it
 * fills a new timeline from the factory, or the one being edited, with the title, interval, color
 * and token data, then adds or updates it in the wizard state.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public partial class AddExchangeCalendarSourceTimelineViewModel
{
	/// <summary>
	/// Refuses unless the access check succeeded; otherwise stores the new or edited timeline, with
	/// the shared credentials, in the wizard state.
	/// </summary>
	private bool CheckAuthentication()
	{
		if (!IsAuthSuccess)
		{
			return false;
		}

		var timeline = State.EditedTimeline == null
			? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName)
			: (ExchangeCalendarTimeline)State.EditedTimeline;

		timeline.DisplayName = Title;
		// UpdateInterval is text holding seconds, so "300" gives five minutes; int.Parse throws on
		// text that is not an integer.
		timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
		timeline.Color = createExchangeColor();
		timeline.AccessToken = _credentials.AccessToken;
		timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);
		// Each byte is widened to an int, and a null cache stays null.
		timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(b => (int)b).ToArray();
		timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

		if (State.EditedTimeline == null)
			State.AddTimeline(timeline);
		else
			State.UpdateTimeline(timeline);

		return true;
	}
}
