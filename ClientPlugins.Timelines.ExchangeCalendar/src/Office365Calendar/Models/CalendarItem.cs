using System;
using System.Collections.Generic;

namespace ManicTime.Office365Calendar.Models
{
    public class CalendarItem
    {
        public string Id { get; set; }

        public string CalendarId { get; set; }

        public string Subject { get; set; }

        public bool IsAllDay { get; set; }

        public CalendarItemTime Start { get; set; }

        public CalendarItemTime End { get; set; }

        public CalendarItemLocation Location { get; set; }

        public List<string> Categories { get; set; }

        public string BodyPreview { get; set; }
    }

    public class CalendarItemTime
    {
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }
    }

    public class CalendarItemLocation
    {
        public string DisplayName { get; set; }
    }
}
