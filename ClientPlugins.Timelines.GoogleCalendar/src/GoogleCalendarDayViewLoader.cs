/*
 * Loads calendar events for the day view off the caller's thread and reports them one timeline at
 * a time. BeginLoad queues the work and returns. The worker fetches each timeline's events between
 * the two local times. It then calls onLoadComplete with a single-entry dictionary for that
 * timeline, so the callback can run several times for one call. The timestamp values in the
 * dictionary are never read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.GoogleCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var googleCalendarTimeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Each result holds the events, an empty folder array and null; the
                            // importer builds groups and activities through factories bound to
                            // this timeline.
                            var loadResult = new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)googleCalendarTimeline).TimelineKey,
                                    () => timelineEntityFactory.Create<Group>(googleCalendarTimeline), 
                                    () => timelineEntityFactory.Create<Activity>(googleCalendarTimeline), 
                                    ((GoogleCalendarTimeline)googleCalendarTimeline).CalendarsToShow,
                                    fromLocalTime, toLocalTime), new Folder[0], null);

                            onLoadComplete(new[] { googleCalendarTimeline }.ToDictionary(a => a, a => loadResult), null);
                        }
                        catch (Exception ex)
                        {
                            // Reports a failing timeline with a null result and its exception,
                            // then moves on to the rest; an exception thrown by the callback at
                            // 109 also lands here.
                            onLoadComplete(new[] { googleCalendarTimeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Reached only when something escapes the per-timeline handler, such as the
                    // callback throwing inside the inner catch; every timeline is then reported
                    // null, including ones already delivered.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
