using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    public static class CalendarItemService
    {
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = ToLocal(item.Start.DateTime, timeZone);
            var end = ToLocal(item.End.DateTime, timeZone);
            if (end <= from || start >= to)
                return null;
            return new CalendarItemTimes { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
        }

        private static DateTime ToLocal(DateTime time, TimeZoneInfo timeZone)
        {
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
        }
    }
}
