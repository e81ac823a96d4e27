// Stand-in for the Google.Apis.Calendar.v3 package (CalendarService and its resources), which NuGet does not serve here.
// It stands in for the calendar server as well: requests are answered from the JSON file named by the environment
// variable GOOGLE_CALENDAR_DATA, laid out as
// { "calendarList": { "items": [ CalendarListEntry ... ] }, "colors": { "calendar": { id: ColorDefinition }, "event": { ... } },
//   "events": { calendarId: [ Event ... ] } }
// with the API's own field names; events are filtered by calendar and by the time range asked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Colors = new ColorsResource(this);
            Events = new EventsResource(this);
        }

        public class Scope
        {
            public static string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }

        public virtual CalendarListResource CalendarList { get; }
        public virtual ColorsResource Colors { get; }
        public virtual EventsResource Events { get; }

        public override IList<string> Features => new string[0];
        public override string Name => "calendar";
        public override string BaseUri => "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override string BatchUri => "https://www.googleapis.com/batch/calendar/v3";
        public override string BatchPath => "batch/calendar/v3";

        /// <summary>
        /// Rereads the data file on every request instead of calling the calendar API. A missing
        /// file throws InvalidOperationException, not an HTTP error.
        /// </summary>
        internal async Task<StoredCalendarData> ReadDataAsync(CancellationToken cancellationToken)
        {
            var path = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_DATA");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new InvalidOperationException("GOOGLE_CALENDAR_DATA does not name a calendar data file");
            var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            return JsonConvert.DeserializeObject<StoredCalendarData>(text,
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.DateTimeOffset });
        }
    }

    internal class StoredCalendarData
    {
        [JsonProperty("calendarList")]
        public Data.CalendarList CalendarList { get; set; }

        [JsonProperty("colors")]
        public Data.Colors Colors { get; set; }

        [JsonProperty("events")]
        public IDictionary<string, IList<Event>> Events { get; set; }
    }

    public class CalendarListResource
    {
        private readonly CalendarService service;

        public CalendarListResource(CalendarService service)
        {
            this.service = service;
        }

        public virtual ListRequest List() => new ListRequest(service);

        public class ListRequest
        {
            private readonly CalendarService service;

            public ListRequest(CalendarService service)
            {
                this.service = service;
            }

            public async Task<Data.CalendarList> ExecuteAsync(CancellationToken cancellationToken = default)
            {
                var data = await service.ReadDataAsync(cancellationToken).ConfigureAwait(false);
                return new Data.CalendarList { Items = data.CalendarList?.Items ?? new List<CalendarListEntry>() };
            }
        }
    }

    public class ColorsResource
    {
        private readonly CalendarService service;

        public ColorsResource(CalendarService service)
        {
            this.service = service;
        }

        public virtual GetRequest Get() => new GetRequest(service);

        public class GetRequest
        {
            private readonly CalendarService service;

            public GetRequest(CalendarService service)
            {
                this.service = service;
            }

            public async Task<Data.Colors> ExecuteAsync(CancellationToken cancellationToken = default)
            {
                var data = await service.ReadDataAsync(cancellationToken).ConfigureAwait(false);
                return new Data.Colors
                {
                    Calendar = data.Colors?.Calendar ?? new Dictionary<string, ColorDefinition>(),
                    Event = data.Colors?.Event ?? new Dictionary<string, ColorDefinition>()
                };
            }
        }
    }

    public class EventsResource
    {
        private readonly CalendarService service;

        public EventsResource(CalendarService service)
        {
            this.service = service;
        }

        public virtual ListRequest List(string calendarId) => new ListRequest(service, calendarId);

        public class ListRequest
        {
            private readonly CalendarService service;

            public ListRequest(CalendarService service, string calendarId)
            {
                this.service = service;
                CalendarId = calendarId;
            }

            public virtual string CalendarId { get; }

            // Lower bound (exclusive) for an event's end time.
            public virtual DateTimeOffset? TimeMinDateTimeOffset { get; set; }

            // Upper bound (exclusive) for an event's start time.
            public virtual DateTimeOffset? TimeMaxDateTimeOffset { get; set; }

            // The data file holds single events (no recurrence rules), so both answers are alike.
            public virtual bool? SingleEvents { get; set; }

            /// <summary>
            /// All matching events come in one response, sorted by start. The real request pages
            /// its results and sorts only when OrderBy is set.
            /// </summary>
            public async Task<Data.Events> ExecuteAsync(CancellationToken cancellationToken = default)
            {
                var data = await service.ReadDataAsync(cancellationToken).ConfigureAwait(false);
                var calendar = data.CalendarList?.Items?.FirstOrDefault(c => c.Id == CalendarId);
                if (calendar == null)
                    throw new GoogleApiException(service.Name, $"Calendar {CalendarId} not found") { HttpStatusCode = HttpStatusCode.NotFound };

                IList<Event> items = null;
                data.Events?.TryGetValue(CalendarId, out items);
                return new Data.Events
                {
                    Summary = calendar.Summary,
                    Items = (items ?? new List<Event>())
                        .Where(e => TimeMinDateTimeOffset == null || End(e) > TimeMinDateTimeOffset)
                        .Where(e => TimeMaxDateTimeOffset == null || Start(e) < TimeMaxDateTimeOffset)
                        .OrderBy(Start)
                        .ToList()
                };
            }

            private static DateTimeOffset Start(Event e) => At(e.Start);

            private static DateTimeOffset End(Event e) => At(e.End);

            private static DateTimeOffset At(EventDateTime time) =>
                time.DateTimeDateTimeOffset ?? new DateTimeOffset(DateTime.Parse(time.Date, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
