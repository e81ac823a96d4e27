using Newtonsoft.Json;

namespace ManicTime.Office365Calendar
{
    public class Office365CalendarData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        [JsonProperty("hexColor")]
        public string Color { get; set; }

        [JsonProperty("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }
}
