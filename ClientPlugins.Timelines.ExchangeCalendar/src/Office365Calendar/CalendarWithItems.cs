using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }

        public CalendarItem[] Items { get; }
    }
}
