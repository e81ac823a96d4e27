using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            if (timeline.Properties.TryGetValue("E365_PASSWORD", out var encryptedPasswordJToken) &&
                timeline.Properties.TryGetValue("E365_USERMAIL", out var userNameJtoken))
            {
                var calendarItems = ExchangeCalendarService.GetCalendarItems((string)userNameJtoken, decryptPassword((string)encryptedPasswordJToken), from.AddDays(-1), to.AddDays(1));
                return GetActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }

            if (timeline.AccessToken != null)
            {
                var calendarsWithItems = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
                var tzInfo = office365CalenderService.GetTimezoneSetting(timeline).Result;
                return GetActivities(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, tzInfo, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception("No credentials available");
        }
        
        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarsWithItems, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone tzInfo, bool useCategoryAsGroup)
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(tzInfo.TimeZone);
            var activities = new List<Activity>();
            for (var i = 0; i < calendarsWithItems.Length; i++)
            {
                var calendarWithItems = calendarsWithItems[i];
                var group= useCategoryAsGroup ? getNewGroup().SetNone() : getNewGroup().SetCalendar(calendarWithItems.CalendarData.Name, calendarWithItems.CalendarData.Color);
                var items = calendarWithItems.Items;
                for (var j = 0; j < items.Length; j++)
                {
                    var item = items[j];
                    if (item.IsAllDay)
                    {
                        if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        {
                            continue;
                        }
                    }
                    
                    var times = CalendarItemService.GetTimes(item, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                    if (!item.IsAllDay)
                    {
                        if (times == null)
                        {
                            continue;
                        }
                    }

                    var activity = getNewActivity();
                    activity.SourceId = item.Id;
                    activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : " (" + item.Location.DisplayName + ")") + (item.Categories != null && item.Categories.Count > 0 ? " [" + string.Join(", ", item.Categories) + "]" : "");

                    var description = item.Subject;
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                    activity.Group = group;

                    if (item.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }
                    
                    activities.Add(activity);
                };
            }

            return activities.ToArray();
        }

        private static Group SetNone(this Group group)
        {
            group.DisplayName = "None";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(0, 0, 0);
            group.SourceId = "None";
            return group;
        }
        
        private static Group SetCalendar(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            group.Color = color != null ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(0, 0, 0);
            group.SourceId = name;
            return group;
        }

        private static Activity[] GetActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var list = new List<Activity>();

            var timelinePluginGroup = getNewGroup();
            timelinePluginGroup.DisplayName = ExchangeCalendarService.ExchangeCalendarCalendarGroupName;
            timelinePluginGroup.Color = ColorHelper.RgbValuesToColor(0, 0, 0);
            timelinePluginGroup.SourceId = ExchangeCalendarService.ExchangeCalendarCalendarGroupName;
            timelinePluginGroup.DisplayKey = timelinePluginGroup.DisplayName;

            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];

                if (calendarItem.IsAllDayEvent)
                {
                    if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                    {
                        continue;
                    }
                }
                else if (calendarItem.End.ToLocalTime() <= from || calendarItem.Start.ToLocalTime() >= to)
                {
                    continue;
                }

                var activity = getNewActivity();
                activity.SourceId = calendarItem.ItemId.Id;
                activity.DisplayName = calendarItem.Subject + (string.IsNullOrEmpty(calendarItem.Location) ? "" : " (" + calendarItem.Location + ")") + ((calendarItem.Categories == null || calendarItem.Categories.Length == 0) ? "" : " [" + string.Join(", ", calendarItem.Categories) + "]");

                var description = calendarItem.Subject;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                activity.Group = timelinePluginGroup;

                if (calendarItem.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    activity.StartTime = from > calendarItem.Start.ToLocalTime() ? from : calendarItem.Start.ToLocalTime();
                    activity.EndTime = to < calendarItem.End.ToLocalTime() ? to : calendarItem.End.ToLocalTime();
                }

                list.Add(activity);
            };

            return list.ToArray();
        }
    }
}
