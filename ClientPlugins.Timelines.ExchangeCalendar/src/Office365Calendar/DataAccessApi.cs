using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        private static readonly HttpClient httpClient = new HttpClient();

        private static string BaseUrl
        {
            get
            {
                var baseUrl = Environment.GetEnvironmentVariable("GRAPH_BASE_URL");
                if (string.IsNullOrEmpty(baseUrl))
                    baseUrl = "https://graph.microsoft.com/v1.0/";
                return baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            var calendars = new List<Office365CalendarData>();
            await foreach (var calendar in GetPages<Office365CalendarData>(accessToken, BaseUrl + "me/calendars", null).ConfigureAwait(false))
            {
                calendars.Add(calendar);
            }
            return calendars.ToArray();
        }

        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime start, DateTime end)
        {
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            var url = BaseUrl + "me/calendars/" + Uri.EscapeDataString(calendarId) + "/calendarView?startDateTime=" + FormatTime(start) + "&endDateTime=" + FormatTime(end);
            await foreach (var item in GetPages<CalendarItem>(accessToken, url, timeZone.TimeZone).ConfigureAwait(false))
            {
                item.CalendarId = calendarId;
                yield return item;
            }
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            return JsonConvert.DeserializeObject<Office365TimeZone>(await GetString(accessToken, BaseUrl + "me/mailboxSettings/timeZone", null).ConfigureAwait(false));
        }

        private static string FormatTime(DateTime time)
        {
            return Uri.EscapeDataString(new DateTimeOffset(time).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));
        }

        private static async IAsyncEnumerable<T> GetPages<T>(string accessToken, string url, string timeZone)
        {
            while (url != null)
            {
                var page = JsonConvert.DeserializeObject<Page<T>>(await GetString(accessToken, url, timeZone).ConfigureAwait(false));
                foreach (var value in page.Value)
                {
                    yield return value;
                }
                url = page.NextLink;
            }
        }

        private static async Task<string> GetString(string accessToken, string url, string timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.TryAddWithoutValidation("Prefer", "outlook.timezone=\"" + timeZone + "\"");
            using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        private class Page<T>
        {
            public T[] Value { get; set; }

            [JsonProperty("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
