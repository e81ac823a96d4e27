/*
 * Holds one calendar's display name and identifier as plain settable properties.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
