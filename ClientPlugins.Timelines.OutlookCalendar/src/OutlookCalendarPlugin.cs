/*
 * Builds the Outlook calendar timeline type that the host finds through the Plugin and
 * TimelineType attributes. The type gets a factory that creates OutlookCalendarTimeline instances,
 * plus a set of descriptive properties. Display texts are stored as delegates, so they are
 * translated when read rather than when registered.
 */
using DictionaryExtensions = Finkit.Collections.DictionaryExtensions;
using ITranslator = Finkit.ManicTime.Plugins.ITranslator;
using PluginAttribute = Finkit.ManicTime.Shared.Plugins.PluginAttribute;
using SingleGroupActivity = Finkit.ManicTime.Plugins.Activities.SingleGroupActivity;
using Timeline = Finkit.ManicTime.Plugins.Timelines.Timeline;
using TimelineType = Finkit.ManicTime.Plugins.Timelines.TimelineType;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string Name = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    /// <summary>
    /// Shares its string value with SourceTypeName, so the same identifier is passed as both the
    /// type name and the generic type name of each created timeline.
    /// </summary>
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    [TimelineType(Name, SourceTypeName)]
    public TimelineType CreateOutlookCalendarTimelineType(ITranslator translator)
    {
        // Declared and set to null before assignment so the factory lambda can capture the
        // variable; the lambda reads it only when called, which is after the assignment below.
        TimelineType timelineType = null;
        timelineType = new TimelineType(TimelineTypeName,
            () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, SourceTypeName,
                t => t.TimelineType.GetDefaultDisplayName()));
        // ListText, DisplayName and Description are Func values that call the translator on each
        // read, so the text follows the current translation. CreateGroups returns a new
        // SingleGroupActivity on each call.
        DictionaryExtensions.AddRange(timelineType.Properties, new Dictionary<string, object>
        {
            {
                TimelineProperties.HelpLink,
                "https://help.example/article/248-timelines-outlook-calendar"
            },
            {
                TimelineProperties.Icon,
                "Resources/outlook_calendar_timeline.png"
            },
            {
                TimelineProperties.ListText,
                new Func<string>(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Name.ListText"))
            },
            {
                TimelineProperties.DisplayToEndUsers,
                true
            },
            {
                TimelineProperties.DisplayName,
                new Func<string>(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Name.DisplayName"))
            },
            {
                TimelineProperties.Description,
                new Func<string>(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Name.Description"))
            },
            {
                TimelineProperties.IsExternal,
                true
            },
            {
                TimelineProperties.CreateGroups,
                new Func<SingleGroupActivity>(() => new SingleGroupActivity())
            }
        });
        return timelineType;
    }
}
