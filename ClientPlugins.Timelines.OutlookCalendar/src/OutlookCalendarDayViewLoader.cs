/*
 * Loads calendar events for a day view on a queued work item and reports each timeline's outcome
 * through the callback as soon as it is ready. Every timeline is imported for the same from/to
 * window, and each callback carries a one-entry dictionary for just that timeline.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns at once, and the imports and every onLoadComplete call run inside
            // this queued work item rather than on the caller's thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A failure for one timeline is caught here, logged and reported as a null
                        // result with its exception, and the loop goes on to the remaining
                        // timelines.
                        try
                        {
                            // The cast throws for any timeline that is not an
                            // OutlookCalendarTimeline, and that lands in the per-timeline catch
                            // below.
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

                            Group CreateGroup()
                            {
                                return _timelineEntityFactory.Create<Group>(timeline);
                            }

                            Activity CreateActivity()
                            {
                                return _timelineEntityFactory.Create<Activity>(timeline);
                            }

                            // The result holds the imported events and an empty folder array, and
                            // the day start shift comes from a fresh settings snapshot for each
                            // timeline.
                            var result = new DayViewLoadResult(
                                OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                                    outlookCalendarTimeline.UseCategories,
                                    CreateGroup,
                                    CreateActivity,
                                    fromLocalTime,
                                    toLocalTime,
                                    _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                new Folder[0],
                                null);

                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => result), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null),
                                ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This is reached only when walking the timelines itself fails, and then every
                    // timeline is reported with a null result, including any that already received
                    // a result above.
                    ApplicationLog.WriteError(ex);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null),
                        ex);
                }
            });
        }
    }
}
