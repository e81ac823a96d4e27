using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// Plain data row for the wizard's calendar list; it raises no change notifications.
    /// </summary>
    public class GoogleCalendarListItem
    {
        public bool IsChecked { get; set; }
        public string Summary { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public SolidColorBrush BackgroundColor { get; set; }
    }
}
