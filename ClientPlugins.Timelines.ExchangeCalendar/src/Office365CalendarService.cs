/*
 * Fetches calendar items and the calendar time zone setting through the data access API, after
 * making sure the shared credentials hold a usable access token. Both public methods call the
 * token check first and then pass the current access token to the API. When the token is close to
 * expiry, it is renewed. If a timeline is given, the new credentials are copied onto it and the
 * timeline is saved.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Oblatix.ManicTime.Client.Timelines.Messaging;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly DataAccessApi _dataAccessApi;
    /// <summary>
    /// Shared credentials whose access token, expiry and token cache are read after any renewal;
    /// this class never assigns them itself.
    /// </summary>
    private readonly Office365Credentials _globCredentials;
    private readonly Office365Authentication _authentication;
    private readonly TimelinesMessageClient _timelinesMessageClient;

    public Office365CalendarService(
        Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    public async Task<CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
    {
        await UpdateTokenIfNecessaryAsync(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarItems(_globCredentials.AccessToken, from, to).ConfigureAwait(false);
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await UpdateTokenIfNecessaryAsync(timeline).ConfigureAwait(false);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task UpdateTokenIfNecessaryAsync(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // Two-minute margin: at 10:00 UTC, a token valid until 10:01 counts as expiring and is
        // renewed before use.
        var tokenExpiresSoon = _globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(2));

        if (tokenExpiresSoon)
        {
            // Without a serialized token cache, full authentication runs; otherwise a silent
            // refresh is attempted.
            if (_globCredentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
            }

            // The timeline copy is only updated when a renewal actually happened.
            if (timeline != null)
            {
                UpdateTimelineCredentials(timeline);
            }
        }
    }

    private void UpdateTimelineCredentials(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
        // Each cached byte becomes one int element.
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
        // Waits synchronously for the save and keeps the returned timestamp on the timeline.
        timeline.Timestamp = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
    }
}
