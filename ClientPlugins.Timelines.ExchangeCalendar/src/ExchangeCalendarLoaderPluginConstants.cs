/*
 * Both the source type and the timeline type register under this one identifier.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";
        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}
