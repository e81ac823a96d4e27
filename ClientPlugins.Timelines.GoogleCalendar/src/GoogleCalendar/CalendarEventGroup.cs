using System;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// One calendar with its events. Color is the ARGB integer from ColorHelper.ToArgb for the
    /// calendar's background.
    /// </summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// True when the event's start carries only a date and no time.
        /// </summary>
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
