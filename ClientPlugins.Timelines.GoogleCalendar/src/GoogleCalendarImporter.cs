/*
 * Turns Google calendar events into timeline activities for a requested time window. GetEvents
 * blocks on the calendar service's asynchronous fetch and makes one group per returned calendar
 * from the caller's group factory. It keeps only events that overlap the window and builds one
 * activity per kept event from the activity factory, linked to that calendar's group. Results from
 * all calendars are flattened into a single array.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService calendarService;
    private readonly GlobalAppSettings appSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        calendarService = googleCalendarService;
        appSettings = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        // Reading Result blocks the calling thread until the fetch completes, and a failed fetch
        // surfaces as an exception here.
        return calendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(a =>
            {
                Group group = createGroup();
                group.SourceId = a.Id;
                group.Color = a.Color;
                group.DisplayName = a.Title;
                group.DisplayKey = group.DisplayName;
                // The day start shift is read from a fresh settings snapshot for each calendar and
                // aligns both window bounds in the overlap test below.
                DayStartShift dayStartShift = appSettings.GetSnapshot().GetDayStartShift();

                return a.CalendarEvents.Where(b =>
                {
                    // An event is kept when it starts no later than the shifted end of the window
                    // and ends no earlier than its shifted start, so an event that only touches a
                    // bound still counts.
                    if (!b.IsAllDay && DateTimeHelper.FromUnshiftedDateTime(b.StartTime.DateTime) <= to.AsStartDate((TimeSpan)dayStartShift) && DateTimeHelper.FromUnshiftedDateTime(b.EndTime.DateTime) >= from.AsStartDate((TimeSpan)dayStartShift))
                    {
                        return true;
                    }

                    return false;
                })
                    .Select(calendarEvent =>
                {
                    Activity activity = createActivity();
                    // The group id prefix ties each activity id to its calendar's group: group 7
                    // and event abc give 7-abc.
                    activity.SourceId = $"{group.GroupId}-{calendarEvent.Id}";
                    // Summary Standup with location Room 2 shows as "Standup @ Room 2"; a null or
                    // empty location adds nothing.
                    activity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" @ {calendarEvent.Location}");
                    activity.Group = group;
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);

                    // Apply from and to time
                    if (!calendarEvent.IsAllDay)
                    {
                        // Clip the visible portion of an event to match the requested window
                        activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                        // With a 9:00 to 17:00 window, an event from 8:00 to 10:00 becomes 9:00 to
                        // 10:00.
                        activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                    }
                    else
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = true;
                    }

                    return activity;
                });
            })
            .ToArray();
    }
}
