// Stand-in for the host program's shared helpers (colours, logging, text, time, caching, COM access).
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Plugins.Activities;

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime time) => time;
    }

    public static class RandomColorGenerator
    {
        public static int GetRandomColor(string key)
        {
            var hash = key.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            return hash & 0xffffff;
        }
    }

    public class Translation
    {
        public const string ExchangeCalendarSourceName = "ExchangeCalendarSourceName";
        public const string ExchangeCalendarSourceDescription = "ExchangeCalendarSourceDescription";

        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string HelpAddOutlookTimeline = "help/add-outlook-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }

    /// <summary>
    /// The host keeps some strings hidden; this stand-in decodes nothing and answers the id as text.
    /// </summary>
    public static class ResourceStrings
    {
        public static string GetString(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        public static int ToArgb(string color) => unchecked((int)0xff000000) | ToRgb(color);

        public static int ToRgb(string color) => Convert.ToInt32(color.TrimStart('#')[^6..], 16);
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static class IOHelper
    {
        public static void PerformIOActionWithRetry(Action action, int attempts = 3)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        public static bool IsAnyOfIgnoringCase(this string value, IEnumerable<string> candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class UriParserHelper
    {
        public static Uri TryParse(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? uri : null;
    }
}

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// A bounded cache whose entries drop out once the expiry has passed since they were set.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? capacity;
        private readonly TimeSpan? expiry;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime SetAt)> entries = new();

        public LruCache(int? capacity, TimeSpan? expiry, bool skipDoubleCheckLocking = false)
        {
            this.capacity = capacity;
            this.expiry = expiry;
        }

        public TValue this[TKey key]
        {
            get => GetValueOrDefault(key);
            set
            {
                lock (entries)
                {
                    Remove(key);
                    entries.AddFirst((key, value, DateTime.UtcNow));
                    if (capacity != null && entries.Count > capacity)
                    {
                        entries.RemoveLast();
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (entries)
            {
                var node = Find(key);
                if (node == null)
                {
                    return default;
                }

                if (expiry != null && DateTime.UtcNow - node.Value.SetAt > expiry)
                {
                    entries.Remove(node);
                    return default;
                }

                entries.Remove(node);
                entries.AddFirst(node);
                return node.Value.Value;
            }
        }

        private LinkedListNode<(TKey Key, TValue Value, DateTime SetAt)> Find(TKey key)
        {
            for (var node = entries.First; node != null; node = node.Next)
            {
                if (EqualityComparer<TKey>.Default.Equals(node.Value.Key, key))
                {
                    return node;
                }
            }

            return null;
        }

        private void Remove(TKey key)
        {
            var node = Find(key);
            if (node != null)
            {
                entries.Remove(node);
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("error: " + exception);

        public static void WriteError(string message) => Console.Error.WriteLine("error: " + message);

        public static void WriteError(string message, Exception exception) => Console.Error.WriteLine("error: " + message + ": " + exception);

        public static void WriteInfo(string message, params object[] args) =>
            Console.Error.WriteLine("info: " + (args.Length == 0 ? message : string.Format(message, args)));
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public static class Parser
    {
        public static System.Drawing.Color DefaultColor { get; } = System.Drawing.Color.FromArgb(0x80, 0x80, 0x80);

        /// <summary>
        /// The token is a regular expression matched against the activity's query from index start.
        /// </summary>
        public static bool TokenMatchesEvent(string token, Activity activity, int start) =>
            activity.Query != null && start <= activity.Query.Length && new Regex(token).Match(activity.Query, start).Success;
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : description;
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Drawing.Color FromArgb(int argb) => System.Drawing.Color.FromArgb(argb);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>
        /// There is no COM on this machine: no running object is ever available.
        /// </summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable (0x800401E3): no running instance of '{progId}'.", MK_E_UNAVAILABLE);
    }

    public static class ReflectionDynamicWrapperExtension
    {
        public static dynamic AsDynamicWrapper(object target) => new ReflectionDynamicWrapper(target);

        private sealed class ReflectionDynamicWrapper : DynamicObject
        {
            private readonly object target;

            public ReflectionDynamicWrapper(object target) => this.target = target;

            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.GetProperty, null, target, null);
                return true;
            }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name, BindingFlags.InvokeMethod, null, target, args);
                return true;
            }
        }
    }
}
