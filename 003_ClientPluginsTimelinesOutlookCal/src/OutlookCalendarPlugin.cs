using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	[Plugin]
	public class OutlookCalendarPlugin
	{
		private const string NamePropertyName = "ManicTime.Plugin.OutlookCalendar.Name";
		
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";
	}
}
