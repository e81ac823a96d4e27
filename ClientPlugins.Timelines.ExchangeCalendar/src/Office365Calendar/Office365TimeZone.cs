using Newtonsoft.Json;

namespace ManicTime.Office365Calendar
{
    public class Office365TimeZone
    {
        [JsonProperty("value")]
        public string TimeZone { get; set; }
    }
}
