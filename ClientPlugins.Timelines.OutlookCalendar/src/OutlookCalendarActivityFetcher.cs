/*
 * Yields a timeline's calendar activities one day at a time, walking back from endDate to
 * startDate so the newest day comes first. Each day becomes a local time window through the
 * configured day start shift. The importer fills that window, and its events are yielded newest
 * end time first. Since this is an iterator, the cast, the settings read and each import run only
 * as the caller enumerates, and they stop when the caller stops.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

            Group CreateGroup()
            {
                return _timelineEntityFactory.Create<Group>(timeline);
            }

            Activity CreateActivity()
            {
                return _timelineEntityFactory.Create<Activity>(timeline);
            }

            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Dates are integers in yyyyMMdd form; the loop counts down and ends once the date
            // drops below startDate, so an endDate below startDate yields nothing.
            for (var date = endDate; date >= startDate;)
            {
                var activities = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
                    CreateGroup,
                    CreateActivity,
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift),
                    dayStartShift);

                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }

                // Steps back one calendar day through DateTime rather than subtracting 1, so the
                // first of a month moves to the last day of the previous month instead of an
                // invalid day zero.
                date = int.Parse(date.AsStartDateTime(System.TimeSpan.Zero).AddDays(-1).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
