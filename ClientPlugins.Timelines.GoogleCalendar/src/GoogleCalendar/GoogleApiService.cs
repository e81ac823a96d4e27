using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public static class GoogleApiService
    {
        public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            return service.CalendarList.List().ExecuteAsync();
        }

        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            var colors = await service.Colors.Get().ExecuteAsync().ConfigureAwait(false);
            return colors.Calendar;
        }

        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
            string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            // The calendar list is fetched once and supplies the title and colour for every
            // requested calendar.
            var calendars = (await GetCalendarListAsync(service).ConfigureAwait(false)).Items;
            var groups = new List<CalendarEventGroup>();
            // A null id array gives an empty result instead of an exception.
            foreach (var calendarId in calendarIds ?? new string[0])
            {
                var request = service.Events.List(calendarId);
                request.TimeMinDateTimeOffset = new DateTimeOffset(from);
                request.TimeMaxDateTimeOffset = new DateTimeOffset(to);
                // SingleEvents expands recurring events into separate instances, so each
                // occurrence is filtered against the window on its own.
                request.SingleEvents = true;
                var events = await request.ExecuteAsync().ConfigureAwait(false);

                var calendar = calendars.FirstOrDefault(c => c.Id == calendarId);
                var background = calendar?.BackgroundColor;
                // The calendar's own background wins. The colour palette is used only when that
                // background is empty and a ColorId exists.
                if (string.IsNullOrEmpty(background) && calendar?.ColorId != null && colors != null
                    && colors.TryGetValue(calendar.ColorId, out var definition))
                    background = definition.Background;

                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar?.Summary ?? events.Summary,
                    Color = ColorHelper.ToArgb(background),
                    CalendarEvents = events.Items.Select(ToCalendarEvent).ToArray()
                });
            }
            return groups.ToArray();
        }

        private static CalendarEvent ToCalendarEvent(Event input)
        {
            // All-day events carry a date but no date-time.
            var isAllDay = input.Start.DateTimeDateTimeOffset == null;
            return new CalendarEvent
            {
                Id = input.Id,
                Summary = input.Summary,
                Location = input.Location,
                Description = input.Description,
                IsAllDay = isAllDay,
                StartTime = ToLocal(input.Start),
                EndTime = ToLocal(input.End)
            };
        }

        private static DateTimeOffset ToLocal(EventDateTime time)
        {
            // Timed values are converted to local time. A date-only value becomes midnight with
            // the machine's local offset.
            return time.DateTimeDateTimeOffset?.ToLocalTime()
                ?? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
