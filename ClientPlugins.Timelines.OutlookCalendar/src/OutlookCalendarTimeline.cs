/*
 * A timeline that keeps its settings, the chosen calendars and the category flag, in the base
 * Properties dictionary under fixed keys.
 */
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;
using TimelineType = Finkit.ManicTime.Plugins.Timelines.TimelineType;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        // When the key is missing, a new empty list is written back before it is returned, so
        // items added to the returned list are kept in Properties.
        get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ??
               (OutlookCalendars = new List<OutlookCalendar>());
        set => Properties["OutlookCalendars"] = value;
    }

    public bool UseCategories
    {
        // A missing value is stored as false on first read, so the key exists from then on.
        get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = false);
        set => Properties["UseCategories"] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
        getDefaultDisplayName)
    {
    }
}
