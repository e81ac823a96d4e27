using System.ComponentModel;
using System.Drawing;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Row in the calendar picker. Only IsChecked raises change notifications, so set Id, Name and
    /// CalendarColor before the row is bound.
    /// </summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }

        public string Name { get; set; }

        public Color CalendarColor { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // An equal value returns early, so ticking an already ticked row raises no event.
                if (isChecked == value)
                    return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
