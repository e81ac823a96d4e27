/*
 * Streams calendar events for a timeline as activities, newest day first. Enumerate walks the
 * yyyyMMdd day numbers from endDate back to startDate and turns each one into a window using the
 * configured day-start shift. For each window it asks the importer for the events and yields them
 * by descending end time. Because the method is an iterator, the importer is only called for a day
 * once the consumer reads that far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(
            Timeline timeline,
            int startDate,
            int endDate,
            string query,
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // Because the body is deferred, a timeline of any other type fails this cast on the
            // first read, not at the call.
            var calTimeline = (GoogleCalendarTimeline)timeline;

            var start = endDate;
            // The shift is read once per enumeration, so later days use the same value even if the
            // setting changes.
            var dayStartShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
            while (start >= startDate)
            {
                var dateStart = WindowsDayStartShiftHelper.AsStartDateTime(start, (TimeSpan)dayStartShift);
                var dateEnd = WindowsDayStartShiftHelper.AsEndDateTime(start, (TimeSpan)dayStartShift);

                var activities = googleCalendarImporter.GetEvents(calTimeline.TimelineKey, 
                    () => timelineEntityFactory.Create<Group>(timeline), 
                    () => timelineEntityFactory.Create<Activity>(timeline), 
                    calTimeline.CalendarsToShow, 
                    dateStart, 
                    dateEnd);

                var orderedActivities = activities.OrderByDescending(a => a.EndTime);

                foreach (var activity in orderedActivities)
                {
                    yield return activity;
                }

                // Steps back one calendar day through DateTime, so month and year boundaries roll
                // over correctly; the loop stops once this falls below startDate and yields
                // nothing if endDate already is.
                start = int.Parse(WindowsDayStartShiftHelper.AsStartDateTime(start, TimeSpan.Zero).AddDays(-1).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
