// Stand-in for the host program's settings: an in-memory store whose subscribers are told of each change.
using System.Collections.Concurrent;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Newtonsoft.Json;

namespace Finkit.ManicTime.Shared
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string name);
        string DataDir();
    }

    public static class Consts
    {
        public const string IsCustomTitleEnabled = "IsCustomTitleEnabled";
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public class SsoSettings
    {
        public bool? AutomaticAppLoginEnabled { get; set; }
    }

    public class ExternalModulesSettings
    {
        public SsoSettings SSO { get; } = new();
    }

    public class GlobalAppSettings
    {
        private readonly string dataDir;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();

        public GlobalAppSettings(string dataDir) => this.dataDir = dataDir;

        public ConcurrentDictionary<string, object> Values { get; } = new();
        public ExternalModulesSettings ExternalModules { get; } = new();

        [JsonIgnore]
        public string DataDirectory => dataDir;

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, object>(Values), dataDir);

        public IGlobalAppSettingsSnapshot GetSnapshot(object scope, bool includeDefaults) => GetSnapshot();

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (subscribers)
            {
                subscribers.Add(onChanged);
            }

            return new Subscription(() =>
            {
                lock (subscribers)
                {
                    subscribers.Remove(onChanged);
                }
            });
        }

        public void Set(string name, object value)
        {
            Values[name] = value;
            Action<IGlobalAppSettingsSnapshot>[] current;
            lock (subscribers)
            {
                current = subscribers.ToArray();
            }

            foreach (var subscriber in current)
            {
                subscriber(GetSnapshot());
            }
        }

        private sealed class Snapshot : IGlobalAppSettingsSnapshot
        {
            private readonly Dictionary<string, object> values;
            private readonly string dataDir;

            public Snapshot(Dictionary<string, object> values, string dataDir)
            {
                this.values = values;
                this.dataDir = dataDir;
            }

            public T Get<T>(string name)
            {
                if (!values.TryGetValue(name, out var value) || value == null)
                {
                    return default;
                }

                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)(value is string text && type != typeof(string)
                    ? type == typeof(TimeSpan) ? TimeSpan.Parse(text) : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture)
                    : value);
            }

            public string DataDir() => dataDir;
        }

        private sealed class Subscription : IDisposable
        {
            private readonly Action dispose;

            public Subscription(Action dispose) => this.dispose = dispose;

            public void Dispose() => dispose();
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public interface IPE
    {
        void WriteAppSettings(GlobalAppSettings settings);
    }

    /// <summary>
    /// Writes the settings as JSON into the data folder (AppSettings.json).
    /// </summary>
    public class AppSettingsWriter : IPE
    {
        public void WriteAppSettings(GlobalAppSettings settings)
        {
            Directory.CreateDirectory(settings.DataDirectory);
            File.WriteAllText(Path.Combine(settings.DataDirectory, "AppSettings.json"), JsonConvert.SerializeObject(settings, Formatting.Indented));
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public readonly struct DayStartShift
    {
        private readonly TimeSpan shift;

        public DayStartShift(TimeSpan shift) => this.shift = shift;

        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.shift;
    }

    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftSetting = "DayStartShift";

        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            new(settings.Get<TimeSpan?>(DayStartShiftSetting) ?? TimeSpan.Zero);
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            new DateTime(date / 10000, date / 100 % 100, date % 100).Add(dayStartShift);

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => date.AsStartDateTime(dayStartShift).AddDays(1);

        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift).Date;

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift);
    }
}
