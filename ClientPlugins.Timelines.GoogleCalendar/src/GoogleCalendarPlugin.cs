/*
 * Registers the calendar timeline type with the plugin host and supplies its translated name and
 * description. ConfigurePlugin builds each GoogleCalendarTimeline with a fixed name and
 * description. Its default display name comes from the timeline type, and SingleGroupActivity is
 * bound as its activity type.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// The source type and the timeline type use the same identifier string.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";

    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string GoogleCalendarDisplayNameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

    private void ConfigurePlugin(IPluginSetup setup)
    {
        setup.TimelineType(
                TimelineTypeName,
                timelineType => new GoogleCalendarTimeline(
                    timelineType,
                    "Google Calendar",
                    "All calendar events for specified calendars in google calendar",
                    t => t.TimelineType.GetDefaultDisplayName()))
            .ActivityType<SingleGroupActivity>();
    }

    public void ConfigureTranslations(ITranslationSetup setup)
    {
        // Supplies translation lookups for the name and two description keys.
        setup.TranslationFile(
            translator => translator.GetTranslation(GoogleCalendarDisplayNameTranslationKey),
            translator => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description"),
            translator => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.Description"));
    }
}
