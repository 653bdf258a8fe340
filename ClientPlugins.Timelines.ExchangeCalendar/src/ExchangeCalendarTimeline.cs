/*
 * Holds a calendar timeline's settings in the base Timeline's Properties bag, with each property
 * reading through GetPropertyValueOrDefault and writing by a string key.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    public int Color { get => GetPropertyValueOrDefault<int>("color"); set => Properties["color"] = value; }
    /// <summary>
    /// The stored keys differ from the property names (AccessToken is under "netAppId" and
    /// ValidUntilUtc is under "netAppSecret"), so renaming a key would stop values already saved
    /// under the old key from being read.
    /// </summary>
    public string AccessToken { get => GetPropertyValueOrDefault<string>("netAppId"); set => Properties["netAppId"] = value; }
    public int[] SerializedTokenCache { get => GetPropertyValueOrDefault<int[]>("serializedTokenCache"); set => Properties["serializedTokenCache"] = value; }
    public string ValidUntilUtc { get => GetPropertyValueOrDefault<string>("netAppSecret"); set => Properties["netAppSecret"] = value; }
    public string SerializedTokenCacheFormat { get => GetPropertyValueOrDefault<string>("serializedTokenCacheType"); set => Properties["serializedTokenCacheType"] = value; }
    public string ExchangeCalendarId { get => GetPropertyValueOrDefault<string>("exchangeRepositoryId"); set => Properties["exchangeRepositoryId"] = value; }
    /// <summary>
    /// Passes all four arguments unchanged to the base constructor.
    /// </summary>
    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
