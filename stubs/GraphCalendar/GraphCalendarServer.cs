// Stand-in for the Microsoft Graph calendar service: a loopback HTTP server answering
// GET me/calendars, me/calendars/{id}/calendarView and me/mailboxSettings/timeZone from a JSON file
// ({ "token", "timeZone", "pageSize", "calendars": [ { "id", "name", "hexColor", "isDefaultCalendar", "events": [ Graph events ] } ] }).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphCalendar
{
    public class GraphCalendarServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;

        public GraphCalendarServer(int port, string dataFile)
        {
            Port = port == 0 ? FreePort() : port;
            using var reader = new JsonTextReader(new StreamReader(dataFile)) { DateParseHandling = DateParseHandling.None };
            data = JObject.Load(reader);
            listener.Prefixes.Add(BaseUrl);
        }

        public int Port { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        public GraphCalendarServer Start()
        {
            listener.Start();
            Task.Run(Serve);
            return this;
        }

        public void Dispose() => listener.Close();

        private static int FreePort()
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        private (int, JToken) Answer(HttpListenerRequest request)
        {
            if (request.Headers["Authorization"] != "Bearer " + (string)data["token"])
                return (401, Error("InvalidAuthenticationToken"));
            var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (path.SequenceEqual(new[] { "me", "mailboxSettings", "timeZone" }))
                return (200, new JObject { ["value"] = data["timeZone"] });
            if (path.SequenceEqual(new[] { "me", "calendars" }))
                return (200, new JObject { ["value"] = new JArray(data["calendars"].Select(c => new JObject { ["id"] = c["id"], ["name"] = c["name"], ["hexColor"] = c["hexColor"], ["isDefaultCalendar"] = c["isDefaultCalendar"] })) });
            var calendar = path.Length == 4 && path[0] == "me" && path[1] == "calendars" && path[3] == "calendarView"
                ? data["calendars"].FirstOrDefault(c => (string)c["id"] == path[2]) : null;
            if (calendar == null)
                return (404, Error("ErrorItemNotFound"));
            if (!DateTimeOffset.TryParse(request.QueryString["startDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start) ||
                !DateTimeOffset.TryParse(request.QueryString["endDateTime"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var end))
                return (400, Error("ErrorInvalidParameter"));
            var zone = ZoneOf(request.Headers["Prefer"]);
            var events = calendar["events"].Where(e => Instant(e["start"]) < end && Instant(e["end"]) > start).ToList();
            var skip = int.TryParse(request.QueryString["$skip"], out var s) ? s : 0;
            // A page holds 2 events unless the data file sets pageSize. Graph's own default page
            // size for calendarView is 10.
            var pageSize = (int?)data["pageSize"] ?? 2;
            var page = new JObject { ["value"] = new JArray(events.Skip(skip).Take(pageSize).Select(e => InZone(e, zone))) };
            if (skip + pageSize < events.Count)
                page["@odata.nextLink"] = $"{BaseUrl}me/calendars/{Uri.EscapeDataString(path[2])}/calendarView?startDateTime={Uri.EscapeDataString(request.QueryString["startDateTime"])}&endDateTime={Uri.EscapeDataString(request.QueryString["endDateTime"])}&$skip={skip + pageSize}";
            return (200, page);
        }

        private static JObject Error(string code) => new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = code } };

        private static TimeZoneInfo ZoneOf(string prefer)
        {
            // Takes the text after the first '=' whatever the preference is named. Graph reads the
            // zone only from outlook.timezone.
            var name = prefer?.Split('=', 2) is [_, var value] ? value.Trim('"') : "UTC";
            return TimeZoneInfo.FindSystemTimeZoneById(name);
        }

        private static DateTime Local(JToken time) => DateTime.Parse((string)time["dateTime"], CultureInfo.InvariantCulture, DateTimeStyles.None);

        private static DateTimeOffset Instant(JToken time)
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"]);
            var local = Local(time);
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }

        private static JToken InZone(JToken item, TimeZoneInfo zone)
        {
            var copy = (JObject)item.DeepClone();
            if ((bool?)item["isAllDay"] == true)
                return copy;
            foreach (var name in new[] { "start", "end" })
            {
                var time = TimeZoneInfo.ConvertTime(Instant(item[name]), zone).DateTime;
                copy[name] = new JObject { ["dateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = zone.Id };
            }
            return copy;
        }
    }
}
