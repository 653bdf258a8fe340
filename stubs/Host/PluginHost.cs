// The host's part, done as the host application does it: loads each plug-in into its own
// container, builds it, and keeps what it registers (timeline types, retrievers, status providers).
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Client.Timelines.Messaging;

namespace Host;

/// <summary>What the host keeps of one timeline or source type.</summary>
public class TimelineTypeEntry
{
    public string Plugin { get; set; }
    public TimelineType Type { get; set; }
    public SourceType SourceType { get; set; }
    public Func<Activity> CreateActivity { get; set; }
    public IDayViewLoader Loader { get; set; }
    public IActivityFetcher Fetcher { get; set; }
    public Func<object> CreateViewModel { get; set; }
    public List<Func<ITranslator, string>> Translations { get; } = new();
}

public class PluginHost : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory, ITranslator, IPE, IDisposable
{
    /// <summary>The plug-ins, in the order the host loads them.</summary>
    public static readonly string[] PluginAssemblies =
    {
        "ClientPlugins.Timelines.ExchangeCalendar",
        "ClientPlugins.Timelines.GoogleCalendar",
        "ClientPlugins.Timelines.OutlookCalendar",
        "Plugins.BluebeamRevu",
        "Plugins.CustomTitle",
        "Plugins.FileExplorer",
        "Plugins.Socket",
    };

    private readonly Dictionary<Timeline, string> _timelineFiles = new();
    private readonly List<object> _plugins = new();
    private string _loadingPlugin;

    public PluginHost(string dataDir)
    {
        DataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(DataDir);
        var settingsFile = Path.Combine(DataDir, "settings.json");
        Settings = new GlobalAppSettings(DataDir, File.Exists(settingsFile) ? ReadJson(settingsFile) : new JObject());
        MessageClient = new TimelinesMessageClient(SaveTimeline);
        Exchange365WS.ExchangeServicePortTypeClient.MailboxFile = Path.Combine(DataDir, Settings.GetSnapshot().Get<string>("ewsMailboxFile") ?? "ews-mailbox.json");
    }

    public string DataDir { get; }
    public GlobalAppSettings Settings { get; }
    public TimelinesMessageClient MessageClient { get; }
    public Dictionary<string, TimelineTypeEntry> TimelineTypes { get; } = new();
    public List<(string Plugin, IDocumentRetreiver Retriever, DocumentRetreiverAttribute Options)> Retrievers { get; } = new();
    public List<(string Plugin, IApplicationStatusProvider Provider)> StatusProviders { get; } = new();

    public void LoadAll()
    {
        foreach (var name in PluginAssemblies)
        {
            Load(Assembly.Load(name));
        }
    }

    public void Load(Assembly assembly)
    {
        var name = assembly.GetName().Name;
        _loadingPlugin = name;
        var types = LoadableTypes(assembly);
        var context = new PluginContext
        {
            AssemblyDir = Path.GetDirectoryName(assembly.Location),
            ContentDir = Directory.CreateDirectory(Path.Combine(DataDir, "Plugins", name, "Content")).FullName,
            Spec = new PluginSpec { Name = name },
        };

        var services = new ServiceCollection();
        services.AddSingleton(context).AddSingleton(Settings).AddSingleton(MessageClient)
            .AddSingleton<ITranslator>(this).AddSingleton<ITimelineTypeRegistry>(this).AddSingleton<ISourceTypeRegistry>(this)
            .AddSingleton<ITimelineFactory>(this).AddSingleton<ITimelineEntityFactory>(this).AddSingleton<IPE>(this);
        foreach (var type in types.Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
        {
            var constructor = type.GetConstructors().Single();
            var arguments = constructor.GetParameters().Select(_ => (object)context).ToArray();
            ((IServiceConfigurator)constructor.Invoke(arguments)).ConfigureServices(services);
        }

        var provider = services.BuildServiceProvider();
        foreach (var type in types.Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
        {
            var plugin = Construct(type, provider);
            _plugins.Add(plugin);
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            type.GetMethod("ConfigurePlugin", members, [typeof(IPluginSetup)])?.Invoke(plugin, [new PluginSetup(this, context.Spec)]);
            type.GetMethod("ConfigureTranslations", members, [typeof(ITranslationSetup)])?.Invoke(plugin, [new PluginSetup(this, context.Spec)]);
            foreach (var method in type.GetMethods(members).Where(m => m.GetCustomAttribute<TimelineTypeAttribute>() != null))
            {
                var timelineType = (TimelineType)method.Invoke(plugin, method.GetParameters().Select(p => provider.GetRequiredService(p.ParameterType)).ToArray());
                RegisterTimeline(timelineType);
                if (timelineType.Properties.GetValueOrDefault(TimelineProperties.CreateGroups) is Delegate createActivity)
                {
                    Entry(timelineType.Name).CreateActivity = () => (Activity)createActivity.DynamicInvoke();
                }
            }
        }

        // Host convention: a type with no loader, fetcher or wizard of its own is served by the plug-in's.
        var viewModelType = types.FirstOrDefault(t => typeof(WizardModel<TimelineEditorWizardState>).IsAssignableFrom(t) && !t.IsAbstract);
        foreach (var entry in TimelineTypes.Values.Where(e => e.Plugin == name))
        {
            entry.Loader ??= (IDayViewLoader)Service(services, provider, typeof(IDayViewLoader));
            entry.Fetcher ??= (IActivityFetcher)Service(services, provider, typeof(IActivityFetcher));
            entry.CreateViewModel ??= viewModelType == null ? null : () => ActivatorUtilities.CreateInstance(provider, viewModelType);
        }

        foreach (var retriever in provider.GetServices<IDocumentRetreiver>())
        {
            Retrievers.Add((name, retriever, retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>() ?? new DocumentRetreiverAttribute()));
        }

        Retrievers.Sort((a, b) => a.Options.CallOrder.CompareTo(b.Options.CallOrder));
        StatusProviders.AddRange(provider.GetServices<IApplicationStatusProvider>().Select(p => (name, p)));
    }

    /// <summary>Asks the retrievers, lowest call order first; the first answer with a group counts.</summary>
    public (DocumentInfo Document, string Retriever) GetDocument(ApplicationInfo application)
    {
        foreach (var (_, retriever, _) in Retrievers)
        {
            try
            {
                var document = retriever.GetDocument(application);
                if (!string.IsNullOrEmpty(document?.DocumentGroupName))
                {
                    return (document, retriever.GetType().Name);
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        return (null, null);
    }

    public ApplicationStatus? GetStatus(string processName, int processId)
    {
        return StatusProviders
            .Select(p => p.Provider.GetApplicationStatus(new ActiveProcess { ProcessName = processName, ProcessId = processId }, 0))
            .FirstOrDefault(s => s != null);
    }

    /// <summary>Has the loader of the timeline's type load [from, to) and waits for its work to end.</summary>
    public List<(DayViewLoadResult Result, Exception Error)> LoadDayView(Timeline timeline, DateTime from, DateTime to)
    {
        var results = new List<(DayViewLoadResult Result, Exception Error)>();
        TimelineTypes[timeline.TimelineType.Name].Loader.BeginLoad(
            new Dictionary<Timeline, object> { { timeline, timeline.Timestamp } },
            from,
            to,
            (loaded, error) =>
            {
                lock (results) results.Add((loaded.GetValueOrDefault(timeline), error));
            });
        ThreadHelper.WaitForQueuedWork(TimeSpan.FromMinutes(2));
        lock (results) return results.ToList();
    }

    /// <summary>What the fetcher of the timeline's type lists over those days.</summary>
    public IEnumerable<Activity> ListActivities(Timeline timeline, DateTime firstDay, DateTime lastDay) =>
        TimelineTypes[timeline.TimelineType.Name].Fetcher.Enumerate(
            timeline, WindowsDayStartShiftHelper.ToDate(firstDay), WindowsDayStartShiftHelper.ToDate(lastDay), null, DefaultNodeBehavior.Include);

    /// <summary>Builds a timeline from its file through the factory of its type.</summary>
    public Timeline LoadTimeline(string file)
    {
        var json = ReadJson(file);
        var typeName = (string)json["type"];
        if (typeName == null || !TimelineTypes.TryGetValue(typeName, out var entry) || entry.Type?.CreateTimeline == null)
        {
            throw new ArgumentException($"unknown timeline type {typeName} in {file}");
        }

        var timeline = entry.Type.CreateTimeline();
        foreach (var property in json.Properties().Where(p => p.Name != "type"))
        {
            if (property.Name == "properties")
            {
                foreach (var raw in ((JObject)property.Value).Properties())
                {
                    timeline.Properties[raw.Name] = raw.Value is JValue value ? value.Value : raw.Value;
                }

                continue;
            }

            var member = timeline.GetType().GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException($"{timeline.GetType().Name} has no property {property.Name}");
            member.SetValue(timeline, property.Value.ToObject(member.PropertyType));
        }

        _timelineFiles[timeline] = Path.GetFullPath(file);
        return timeline;
    }

    /// <summary>Writes a timeline back to the file it came from.</summary>
    public void SaveTimeline(Timeline timeline)
    {
        var json = new JObject
        {
            ["type"] = timeline.TimelineType.Name,
            ["timelineKey"] = timeline.TimelineKey,
            ["displayName"] = timeline.DisplayName,
            ["properties"] = JObject.FromObject(timeline.Properties),
        };
        File.WriteAllText(_timelineFiles[timeline], json.ToString());
    }

    public void RegisterTimeline(TimelineType timelineType)
    {
        var entry = Entry(timelineType.Name);
        entry.Type = timelineType;
        timelineType.Spec ??= new PluginSpec { Name = _loadingPlugin };
    }

    public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
        Entry(timelineTypeName).Type.CreateTimeline = createTimeline;

    public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createActivity) where T : Activity =>
        Entry(timelineTypeName).CreateActivity = createActivity;

    public void RegisterSourceType(SourceType sourceType) => Entry(sourceType.Name).SourceType = sourceType;

    public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => Entry(sourceTypeName).Loader = loader;

    public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher) => Entry(sourceTypeName).Fetcher = fetcher;

    public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel) =>
        Entry(sourceTypeName).CreateViewModel = () => createViewModel();

    public Timeline Create(string timelineTypeName, string sourceTypeName)
    {
        var timeline = TimelineTypes[timelineTypeName].Type.CreateTimeline();
        timeline.SourceTypeName = sourceTypeName;
        return timeline;
    }

    public T Create<T>(Timeline timeline) where T : class
    {
        if (typeof(T) == typeof(Group))
        {
            return new Group() as T;
        }

        return TimelineTypes[timeline.TimelineType.Name].CreateActivity?.Invoke() as T
            ?? throw new InvalidOperationException($"no {typeof(T).Name} registered for {timeline.TimelineType.Name}");
    }

    /// <summary>No translation files are here: a key reads as itself.</summary>
    public string GetTranslation(string key) => key;

    /// <summary>The stand-in's stored form of a password is the plain text.</summary>
    public string Decrypt(string storedPassword) => storedPassword;

    public void Dispose()
    {
        foreach (var plugin in _plugins.OfType<IDisposable>())
        {
            plugin.Dispose();
        }
    }

    private TimelineTypeEntry Entry(string name)
    {
        if (!TimelineTypes.TryGetValue(name, out var entry))
        {
            TimelineTypes[name] = entry = new TimelineTypeEntry { Plugin = _loadingPlugin };
        }

        return entry;
    }

    private static object Service(IServiceCollection services, IServiceProvider provider, Type type)
    {
        var descriptor = services.FirstOrDefault(d => type.IsAssignableFrom(d.ServiceType));
        return descriptor == null ? null : provider.GetRequiredService(descriptor.ServiceType);
    }

    /// <summary>Builds a [Plugin] class: a Func&lt;T&gt; parameter becomes a call to the container.</summary>
    private static object Construct(Type type, IServiceProvider provider)
    {
        var constructor = type.GetConstructors().Single();
        var arguments = constructor.GetParameters().Select(p =>
            p.ParameterType.IsGenericType && p.ParameterType.GetGenericTypeDefinition() == typeof(Func<>)
                ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(p.ParameterType.GetGenericArguments()).Invoke(null, [provider])
                : provider.GetRequiredService(p.ParameterType));
        return constructor.Invoke(arguments.ToArray());
    }

    private static Func<T> Factory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    /// <summary>A plug-in's types; views that need WPF, which does not load here, are left out.</summary>
    private static Type[] LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.Where(t => t != null).ToArray();
        }
    }

    public static JObject ReadJson(string file)
    {
        using var reader = new JsonTextReader(new StreamReader(file)) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }

    private sealed class PluginSetup(PluginHost host, PluginSpec spec) : IPluginSetup, ITranslationSetup, ITimelineTypeSetup
    {
        private TimelineTypeEntry _entry;

        public ITimelineTypeSetup TimelineType(string name, Func<TimelineType, Timeline> createTimeline)
        {
            _entry = host.Entry(name);
            var translations = _entry.Translations;
            var timelineType = new TimelineType(spec, name, () => translations.Count > 0 ? translations[0](host) : name);
            timelineType.CreateTimeline = () => createTimeline(timelineType);
            host.RegisterTimeline(timelineType);
            return this;
        }

        public ITimelineTypeSetup ActivityType<TActivity>() where TActivity : Activity, new()
        {
            _entry.CreateActivity = () => new TActivity();
            return this;
        }

        public void TranslationFile(params Func<ITranslator, string>[] translations)
        {
            foreach (var entry in host.TimelineTypes.Values.Where(e => e.Plugin == spec.Name))
            {
                entry.Translations.AddRange(translations);
            }
        }
    }
}
