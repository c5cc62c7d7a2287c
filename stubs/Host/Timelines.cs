// Stand-in of the host program's timeline SDK: timelines, their types and entities, the registries
// a calendar plug-in fills, and the host's own plain implementations of them.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(PluginSpec spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public PluginSpec Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow = true)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName()
        {
            return _getDisplayName();
        }
    }

    /// <summary>A timeline keeps its settings in Properties, as the host saves them.</summary>
    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            DisplayName = getDefaultDisplayName(this);
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string DisplayName { get; set; }
        public string TimelineKey { get; set; }
        public string SourceAddress { get; set; }
        public string SourceTypeName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public Dictionary<string, object> Properties { get; private set; } = new Dictionary<string, object>();

        /// <summary>The stored value as T; a value read from a saved file is converted.</summary>
        protected T GetPropertyValueOrDefault<T>(string name)
        {
            if (!Properties.TryGetValue(name, out var value) || value == null)
                return default;
            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }

        public Timeline Clone()
        {
            var clone = (Timeline)MemberwiseClone();
            clone.Properties = new Dictionary<string, object>(Properties);
            return clone;
        }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
        public string IconUrl { get; set; }

        public string Name
        {
            get => DisplayName;
            set => DisplayName = value;
        }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public enum ActivityBounds
    {
        Exact
    }

    public enum PluginAdditionalDataSource
    {
        TimelinePlugin
    }

    /// <summary>Named values shown with an activity; plain text is one unnamed value.</summary>
    public class AdditionalData
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Set(string name, PluginAdditionalDataSource source, object value)
        {
            _values[name] = value;
        }

        public object this[string name] => _values.TryGetValue(name, out var value) ? value : null;

        public static implicit operator AdditionalData(string text)
        {
            var data = new AdditionalData();
            data.Set("", PluginAdditionalDataSource.TimelinePlugin, text);
            return data;
        }

        public override string ToString()
        {
            return string.Join("; ", System.Linq.Enumerable.Select(_values, v => v.Key == "" ? $"{v.Value}" : $"{v.Key}={v.Value}"));
        }
    }

    public class Activity
    {
        private static long _lastId;

        public long Id { get; } = Interlocked.Increment(ref _lastId);
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public ActivityBounds Bounds { get; set; }
        public Group Group { get; set; }
        public string DisplayName { get; set; }
        public string SourceId { get; set; }
        public string Program { get; set; }
        public bool IsActive { get; set; } = true;
        public AdditionalData AdditionalData { get; set; }

        public string Name
        {
            get => DisplayName;
            set => DisplayName = value;
        }

        public override string ToString()
        {
            return $"{StartTime:yyyy-MM-dd HH:mm} - {EndTime:yyyy-MM-dd HH:mm} {DisplayName} [{Group?.DisplayName}]{(IsActive ? "" : " (inactive)")}";
        }
    }

    public static class DateTimeHelper
    {
        public static double DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (dateTime.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }

        /// <summary>The time as a local time.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime dateTime)
        {
            return dateTime.Kind == DateTimeKind.Utc ? dateTime.ToLocalTime() : dateTime;
        }
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SingleGroupActivity : Activity
    {
        public SingleGroupActivity(Timeline timeline = null)
        {
        }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Colors
{
    public static class PluginColors
    {
        public static readonly int Blue = 0x1E90FF;
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline);
    }

    /// <summary>Per-activity plug-in settings.</summary>
    public interface IPluginDataRepository
    {
        T GetPluginData<T>(string pluginVersion, long activityId, string name);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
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
        public DayViewLoadResult(Activity[] activities, Finkit.ManicTime.Plugins.Folders.Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Finkit.ManicTime.Plugins.Folders.Folder[] Folders { get; }
        public object Timestamp { get; }
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory) where T : Activity;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> factory);
        void RegisterDayViewLoader(string typeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher);
    }

    public class SourceType
    {
        public SourceType(string typeName, Func<string> getDisplayName, int order = 0, bool isMultiSource = true)
        {
            TypeName = typeName;
            GetDisplayName = getDisplayName;
            Order = order;
            IsMultiSource = isMultiSource;
        }

        public string TypeName { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
        public bool IsMultiSource { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string path)
        {
            Icon32Path = path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }
}

namespace Finkit.ManicTime.Client
{
    /// <summary>The host's registry of timeline and source types, kept as registered.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new Dictionary<string, TimelineType>();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new Dictionary<string, Func<Activity>>();
        public Dictionary<string, SourceType> SourceTypes { get; } = new Dictionary<string, SourceType>();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>>();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string typeName, Func<Timeline> factory) => TimelineFactories[typeName] = factory;
        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> factory) where T : Activity => EntityFactories[typeName] = () => factory();
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;
        public void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> factory) => AddTimelineViewModelFactories[typeName] = factory;
        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;
        public void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher) => ActivityFetchers[typeName] = fetcher;

        /// <summary>Activities come from the entity factory of the timeline's type.</summary>
        public T Create<T>(Timeline timeline)
        {
            if (typeof(T) == typeof(Activity) && timeline != null && EntityFactories.TryGetValue(timeline.TypeName, out var factory))
                return (T)(object)factory();
            return Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Common.Servers
{
    public class TimelineFactory : ITimelineFactory
    {
        private readonly Client.TimelineRegistry _registry;

        public TimelineFactory(Client.TimelineRegistry registry)
        {
            _registry = registry;
        }

        public Timeline Create(string typeName, string sourceParametersKey)
        {
            if (!_registry.TimelineFactories.TryGetValue(typeName, out var factory))
                throw new InvalidOperationException($"No timeline type {typeName} is registered.");
            return factory();
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>No per-activity setting is stored here, so each reads its default.</summary>
    public class PluginDataRepository : IPluginDataRepository
    {
        public T GetPluginData<T>(string pluginVersion, long activityId, string name)
        {
            return default;
        }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; here they are kept in memory, each save giving a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> Saved { get; } = new List<Timeline>();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (Saved)
            {
                timeline.Timestamp = Saved.Count + 1;
                Saved.Add(timeline);
            }

            return Task.FromResult(timeline);
        }
    }
}
