/*
 * Holds one calendar entry kept in a timeline's OutlookCalendars list.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;


public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }
}
