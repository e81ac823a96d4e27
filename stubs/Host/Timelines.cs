// Stand-in for the host program's timeline, activity and registry types.
using System.Collections.Concurrent;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(PluginSpec spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        public PluginSpec Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        [JsonIgnore]
        public TimelineType TimelineType { get; }
        [JsonIgnore]
        public string TypeName { get; }
        [JsonIgnore]
        public string GenericTypeName { get; }

        public ConcurrentDictionary<string, object> Properties { get; } = new();

        public string DisplayName { get => displayName ?? getDefaultDisplayName(this); set => displayName = value; }
        public TimeSpan UpdateInterval { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public string TimelineKey { get; set; }
        public long Timestamp { get; set; }
        public string Name { get; set; }
        public Guid Guid { get; set; } = Guid.NewGuid();
        public string Query { get; set; }
        [JsonIgnore]
        public Timeline Parent { get; set; }
        [JsonIgnore]
        public string FullName => Parent == null ? Name : Parent.FullName + "/" + Name;

        public Timeline GetParent() => Parent;

        public IEnumerable<Timeline> GetParents()
        {
            for (var parent = Parent; parent != null; parent = parent.Parent)
            {
                yield return parent;
            }
        }

        public T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
            {
                return default;
            }

            return value is T typed ? typed : (value as JToken ?? JToken.FromObject(value)).ToObject<T>();
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
        public string SourceId { get; set; }
        public string GroupId { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public int ColorArgb { get; set; }
        public string FullName { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class ActivityProject
    {
        public string Description { get; set; }
    }

    public class Activity
    {
        public string DisplayName { get; set; }
        public string SourceId { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public string Name { get; set; }
        public string Query { get; set; }
        public DateTimeOffset UpdateTime { get; set; }
        public List<Group> Groups { get; } = new();
        public string BodyText { get; set; }
        public List<ActivityProject> Projects { get; } = new();
        public string Guid { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public string Name { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Plugins.Text
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    public class KeyTranslator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public enum DefaultNodeBehavior
    {
        Collapsed,
        Expanded,
    }

    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, bool isHidden)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            IsHidden = isHidden;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public bool IsHidden { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher activityFetcher);
        void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
        void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> factory);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> activityFactory);
    }

    /// <summary>
    /// The host's registries: keeps what the plug-ins register and hands it back.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly ConcurrentDictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<Activity>> activityFactories = new();

        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> factory) => timelineFactories[timelineTypeName] = factory;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> activityFactory) => activityFactories[timelineTypeName] = activityFactory;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher activityFetcher) => ActivityFetchers[timelineTypeName] = activityFetcher;
        public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader) => DayViewLoaders[timelineTypeName] = loader;
        public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> factory) => AddTimelineViewModelFactories[timelineTypeName] = factory;

        public Timeline Create(string timelineTypeName, string timelineKey)
        {
            var timeline = timelineFactories[timelineTypeName]();
            timeline.TimelineKey = timelineKey;
            return timeline;
        }

        public Timeline Restore(string timelineTypeName, string json)
        {
            var timeline = Create(timelineTypeName, null);
            JsonConvert.PopulateObject(json, timeline);
            return timeline;
        }

        public T Create<T>(Timeline timeline) where T : class, new()
        {
            if (typeof(T) == typeof(Activity) && activityFactories.TryGetValue(timeline.TimelineType.TypeName, out var activityFactory))
            {
                return (T)(object)activityFactory();
            }

            return new T();
        }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp++;
            return Task.FromResult(timeline);
        }
    }
}
