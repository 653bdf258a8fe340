/*
 * Exposes a Google Calendar timeline's group color and list of calendars to show as typed wrappers
 * over the base timeline's Properties dictionary. Each getter and setter pair uses the same key,
 * fetched from StringTable.
 */
using Finkit.ManicTime.Common.Entities;
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return GetPropertyValueOrDefault<int>(StringTable.GetString(38095)); }
            set { Properties[StringTable.GetString(38095)] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>(StringTable.GetString(38747)); }
            set { Properties[StringTable.GetString(38747)] = value; }
        }

        /// <summary>
        /// Hands every argument straight to the base Timeline constructor and sets no extra state.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) :
            base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
