/*
 * One selectable row in the wizard: a calendar folder paired with a checked flag. Both setters
 * return early when the value is unchanged, so PropertyChanged is raised only on a real change.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
	{
		private bool _isChecked;

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				if (_isChecked == value) return;
				_isChecked = value;
				OnPropertyChanged(nameof(IsChecked));
			}
		}

		private OutlookCalendarFolder _outlookCalendarFolder;

		public OutlookCalendarFolder OutlookCalendarFolder
		{
			get => _outlookCalendarFolder;
			set
			{
				if (_outlookCalendarFolder == value) return;
				_outlookCalendarFolder = value;
				OnPropertyChanged(nameof(OutlookCalendarFolder));
			}
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Starting with an empty delegate means the event is never null, so OnPropertyChanged can
		/// invoke it without a null check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };
	}
}
