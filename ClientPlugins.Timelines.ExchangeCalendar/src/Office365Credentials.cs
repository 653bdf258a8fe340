/*
 * Holds an Office 365 access token, its UTC expiry, the account email and a serialized token
 * cache. It is filled by the constructor, from an MSAL AuthenticationResult after sign-in, or from
 * values stored on an ExchangeCalendarTimeline.
 */
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using Microsoft.Identity.Client;

    public class Office365Credentials
    {
        internal DateTimeOffset ValidUntilUtc { get; private set; }

        internal string AccessToken { get; private set; }

        internal string Email { get; private set; }

        internal byte[] SerializedTokenCache { get; private set; }

        internal string SerializedTokenCacheFormat { get; private set; }

        /// <summary>
        /// Leaves SerializedTokenCacheFormat null, unlike both setter methods.
        /// </summary>
        public Office365Credentials(
            DateTimeOffset validUntilUtc,
            string accessToken,
            string email,
            byte[] serializedTokenCache)
        {
            this.ValidUntilUtc = validUntilUtc;
            this.AccessToken = accessToken;
            this.Email = email;
            this.SerializedTokenCache = serializedTokenCache;
        }

        public Office365Credentials()
        {
        }

        public void SetGlobalCredentials(AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
        {
            // ExpiresOn is converted to UTC so the stored value matches the property's name
            // whatever offset MSAL returns.
            this.ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
            this.AccessToken = authResult.AccessToken;
            this.Email = authResult.Account.Username;
            this.SerializedTokenCache = serializedTokenCache;
            this.SerializedTokenCacheFormat = serializedTokenCacheFormat;
        }

        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            try
            {
                this.ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
            }
            catch (FormatException)
            {
                // A string that is not a valid date makes the credentials read as long expired.
                this.ValidUntilUtc = DateTimeOffset.MinValue;
            }

            // Email is not taken from the timeline, so any earlier value stays.
            this.AccessToken = timeline.AccessToken;
            // Each stored element is cast to a byte to rebuild the cache array.
            this.SerializedTokenCache = timeline.SerializedTokenCache.Select(a => (byte)a).ToArray();
            this.SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
