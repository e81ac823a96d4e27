/*
 * A timeline that keeps its settings in the base Properties store, under keys read from
 * ResourceStrings. Both getters write a default back into Properties when no value is stored yet.
 */
using System.Collections.Generic;
using System.Data;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using System;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarTimeline : Timeline
	{
		public List<OutlookCalendar> OutlookCalendars
		{
			get
			{
				var result = GetPropertyValueOrDefault<List<OutlookCalendar>>(ResourceStrings.GetString(28359));

				// If nothing is stored, the setter saves an empty list and that same list is
				// returned, so later reads find it.
				return result ?? (OutlookCalendars = new List<OutlookCalendar>());
			}

			set { Properties[ResourceStrings.GetString(28359)] = value; }
		}

		public bool UseCategories
		{
			get
			{
				var useCategories = GetPropertyValueOrDefault<bool?>(ResourceStrings.GetString(27810));

				// A null result means the setting was never stored, so true is written as the
				// default and returned.
				if (useCategories != null)
				{
					return useCategories.Value;
				}
				else
				{
					UseCategories = true;
					return true;
				}
			}
			set { Properties[ResourceStrings.GetString(27810)] = value; }
		}
		
		public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName):base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
