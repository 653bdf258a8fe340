// Stand-in for the host application's SDK: timelines, their entities and the registries that serve them.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
    using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

    public class Timeline
    {
        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
        }

        public TimelineType TimelineType { get; }
        public string TimelineKey { get; set; }
        public string DisplayName { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        /// <summary>Stored settings by raw key: plain values, or JSON arrays and objects as the timeline file held them.</summary>
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
            {
                return default;
            }

            return value is T typed ? typed : JToken.FromObject(value).ToObject<T>();
        }
    }

    public class TimelineType
    {
        public TimelineType(string name, Func<Timeline> createTimeline)
        {
            Name = name;
            CreateTimeline = createTimeline;
        }

        public TimelineType(PluginSpec spec, string name, Func<string> getDisplayName)
        {
            Spec = spec;
            Name = name;
            GetDisplayName = getDisplayName;
        }

        public string Name { get; }
        public PluginSpec Spec { get; set; }
        public bool AllowMultipleInstances { get; private set; }
        public Func<Timeline> CreateTimeline { get; set; }
        public Func<string> GetDisplayName { get; set; }
        public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName()
        {
            if (GetDisplayName != null)
            {
                return GetDisplayName();
            }

            return Properties.TryGetValue(TimelineProperties.DisplayName, out var value) && value is Func<string> getDisplayName
                ? getDisplayName()
                : Name;
        }
    }

    /// <summary>Marks a [Plugin] method that returns a TimelineType for the host to register.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TimelineTypeAttribute : Attribute
    {
        public TimelineTypeAttribute(string name, string sourceTypeName)
        {
            Name = name;
            SourceTypeName = sourceTypeName;
        }

        public string Name { get; }
        public string SourceTypeName { get; }
    }

    /// <summary>Keys of TimelineType.Properties.</summary>
    public static class TimelineProperties
    {
        public const string HelpLink = "HelpLink";
        public const string Icon = "Icon";
        public const string ListText = "ListText";
        public const string DisplayToEndUsers = "DisplayToEndUsers";
        public const string DisplayName = "DisplayName";
        public const string Description = "Description";
        public const string IsExternal = "IsExternal";
        public const string CreateGroups = "CreateGroups";
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        private static long _lastGroupId;

        public Group()
        {
            GroupId = Interlocked.Increment(ref _lastGroupId);
        }

        public long GroupId { get; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public virtual Group Group { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    /// <summary>Makes groups and activities of the kinds registered for a timeline's type.</summary>
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }
}

namespace Finkit.ManicTime.Common.Core
{
    using Finkit.ManicTime.Plugins.Timelines;

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        public SourceType(string name, Func<string> getDisplayName, int order)
        {
            Name = name;
            GetDisplayName = getDisplayName;
            Order = order;
        }

        public string Name { get; }
        public Func<string> GetDisplayName { get; }
        public int Order { get; }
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
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Folders;
    using Finkit.ManicTime.Plugins.Timelines;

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

    /// <summary>Loads the day view's activities of some timelines; results come through onLoadComplete.</summary>
    public interface IDayViewLoader
    {
        void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude,
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Client.ActivityTimelines;
    using Finkit.ManicTime.Client.Views.DayView;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.ManicTimeGrammar;

    /// <summary>Lists a timeline's activities over host day numbers (consecutive days).</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createActivity) where T : Activity;
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);

        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel);
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Reads a password as the host stores it.</summary>
    public interface IPE
    {
        string Decrypt(string storedPassword);
    }
}

namespace Oblatix.ManicTime.Client.Timelines.Messaging
{
    using Finkit.ManicTime.Plugins.Timelines;

    public class SaveTimelineResult
    {
        public long Timestamp { get; set; }
    }

    /// <summary>Persists a timeline through the host; each save gives the timeline a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private readonly Action<Timeline> _save;

        public TimelinesMessageClient(Action<Timeline> save)
        {
            _save = save;
        }

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            _save(timeline);
            return Task.FromResult(new SaveTimelineResult { Timestamp = DateTime.UtcNow.Ticks });
        }
    }
}
