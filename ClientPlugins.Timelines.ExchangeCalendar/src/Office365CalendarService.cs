using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Activities;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly DataAccessApi dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            _globCredentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
        }
        private async Task SaveCredentialsToTimelineAsync(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
            {
                if (_globCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }
                if (timeline != null)
                {
                    SaveCredentialsToTimeline(timeline);
                }
            }
        }
        private void SaveCredentialsToTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(c => (int)c).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
            var savedObject = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = savedObject.Timestamp;
        }
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await SaveCredentialsToTimelineAsync(timeline).ConfigureAwait(false);
            var calendars = await dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
            var selectedCalendarIds = timeline?.SelectedCalendars;
            var selectedCalendarsData = !selectedCalendarIds.IsNullOrEmpty() ? calendars.Where(c => selectedCalendarIds.Contains(c.Id)).ToList() : calendars.Where(c => c.IsDefault).ToList();
            foreach (var calendar in selectedCalendarsData)
            {
                var items = await GetCalendarItemsAsync(calendar.Id, from, to).ToArrayAsync();
                yield return new CalendarWithItems(calendar, items);
            }

            async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime start, DateTime end)
            {
                await foreach (var item in dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendarId, start, end).ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }
        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await SaveCredentialsToTimelineAsync(timeline).ConfigureAwait(false);
            return await dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        }
        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars(null).ConfigureAwait(false);
            return calendars.Select(a => new Office365CalendarViewModelItem() { Id = a.Id, Name = a.Name, IsChecked = false, CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(a.Color)) }).ToArray();
        }
        public IEnumerable<Activity> GetEvents(string accessToken, string calendarKey, DateTimeOffset start, DateTimeOffset end, bool extended = false)
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(dataAccessApi.GetCalendarTimeZoneSetting(accessToken).Result.TimeZone);
            var activities = new List<Activity>();
            foreach (var calendar in dataAccessApi.GetCalendars(accessToken).Result)
            {
                foreach (var item in dataAccessApi.GetCalendarItemsForCalendar(accessToken, calendar.Id, start.LocalDateTime, end.LocalDateTime).ToArrayAsync().Result)
                {
                    var times = CalendarItemService.GetTimes(item, timeZone, start.LocalDateTime, end.LocalDateTime);
                    if (times == null)
                    {
                        continue;
                    }
                    var activity = new Activity { Name = item.Subject, Query = item.Subject + "$", StartTime = times.StartTime, EndTime = times.EndTime, BodyText = extended ? item.BodyPreview : null, Guid = item.Id };
                    activity.Projects.Add(new ActivityProject { Description = item.CalendarId });
                    activities.Add(activity);
                }
            }
            return activities;
        }
        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await SaveCredentialsToTimelineAsync(timeline).ConfigureAwait(false);
            return await dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
        }
    }
}
