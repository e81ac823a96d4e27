/*
 * A timeline type that stores two settings, a group colour and a list of calendar entries to show,
 * in the inherited Properties dictionary instead of in fields.
 */
using System;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            // The getter reads back the key that the setter writes, so both accessors must use the
            // same string, or a saved value is never found.
            get => GetPropertyValueOrDefault<int>("groupColor");
            set => Properties["groupColor"] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>("calendarsToShow");
            set => Properties["calendarsToShow"] = value;
        }


        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

    }
}
