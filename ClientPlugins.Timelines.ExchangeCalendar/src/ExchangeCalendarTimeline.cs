/*
 * Defines a timeline type that keeps its settings in the base Timeline's Properties dictionary,
 * keyed by each property's name. Getters return the type's default when the key is absent, and
 * setters add or overwrite the entry. The settings are a color, an access token with its expiry, a
 * serialized token cache with its format, a calendar id and the selected calendars.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        /// Keys come from nameof, so renaming a property changes its storage key, and values saved
        /// under the old name are no longer found.
        /// </summary>
        public int Color { get => GetPropertyValueOrDefault<int>(nameof(Color)); set => Properties[nameof(Color)] = value; }

        public string AccessToken { get => GetPropertyValueOrDefault<string>(nameof(AccessToken)); set => Properties[nameof(AccessToken)] = value; }

        public int[] SerializedTokenCache { get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache)); set => Properties[nameof(SerializedTokenCache)] = value; }

        /// <summary>
        /// The expiry is stored as text, so callers must format and parse it themselves.
        /// </summary>
        public string ValidUntilUtc { get => GetPropertyValueOrDefault<string>(nameof(ValidUntilUtc)); set => Properties[nameof(ValidUntilUtc)] = value; }

        public string SerializedTokenCacheFormat { get => GetPropertyValueOrDefault<string>(nameof(SerializedTokenCacheFormat)); set => Properties[nameof(SerializedTokenCacheFormat)] = value; }

        public string ExchangeCalendarId { get => GetPropertyValueOrDefault<string>(nameof(ExchangeCalendarId)); set => Properties[nameof(ExchangeCalendarId)] = value; }

        public string[] SelectedCalendars { get => GetPropertyValueOrDefault<string[]>(nameof(SelectedCalendars)); set => Properties[nameof(SelectedCalendars)] = value; }

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
