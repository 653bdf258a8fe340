/*
 * Holds a calendar's name and id as settable properties.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
