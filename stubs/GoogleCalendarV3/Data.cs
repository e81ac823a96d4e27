// Stand-in for the data types of the Google.Apis.Calendar.v3 package, which NuGet does not serve here;
// the JSON names are the calendar API's, read from the file named by GOOGLE_CALENDAR_DATA.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        [JsonProperty("items")]
        public virtual IList<CalendarListEntry> Items { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("backgroundColor")]
        public virtual string BackgroundColor { get; set; }

        [JsonProperty("colorId")]
        public virtual string ColorId { get; set; }
    }

    public class Colors
    {
        [JsonProperty("calendar")]
        public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }

        [JsonProperty("event")]
        public virtual IDictionary<string, ColorDefinition> Event { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")]
        public virtual string Background { get; set; }

        [JsonProperty("foreground")]
        public virtual string Foreground { get; set; }
    }

    /// <summary>
    /// Unlike the package's Events, there is no NextPageToken, so a list never spans more than one
    /// page.
    /// </summary>
    public class Events
    {
        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("items")]
        public virtual IList<Event> Items { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("summary")]
        public virtual string Summary { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("start")]
        public virtual EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public virtual EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        // All-day events: yyyy-mm-dd.
        [JsonProperty("date")]
        public virtual string Date { get; set; }

        [JsonProperty("dateTime")]
        public virtual DateTimeOffset? DateTimeDateTimeOffset { get; set; }
    }
}
