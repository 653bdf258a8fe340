// The host example: does the host application's part for the plug-ins, one command a run.
using System.Globalization;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

const string usage = "usage: Host [--data DIR] plugins | dayview TIMELINE.json FROM TO | activities TIMELINE.json FIRSTDAY LASTDAY"
    + " | document PROCESS PID TITLE [PRODUCT_MAJOR] | status PROCESS PID | watch";

var dataDir = "host-data";
if (args.Length >= 2 && args[0] == "--data")
{
    dataDir = args[1];
    args = args[2..];
}

if (args.Length == 0)
{
    return Fail(usage);
}

using var host = new PluginHost(dataDir);
host.LoadAll();

switch (args[0])
{
    case "plugins" when args.Length == 1:
        PrintPlugins();
        return 0;
    case "dayview" when args.Length == 4:
        return DayView(args[1], args[2], args[3]);
    case "activities" when args.Length == 4:
        return Activities(args[1], args[2], args[3]);
    case "document" when args.Length is 4 or 5:
        return Document(args[1..]);
    case "status" when args.Length == 3:
        return Status(args[1], args[2]);
    case "watch" when args.Length == 1:
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var fields = line.Split('\t');
            if (fields.Length < 3 || Document(fields) != 0 || Status(fields[0], fields[1]) != 0)
            {
                Console.WriteLine($"bad window line: {line}");
            }
        }

        return 0;
    default:
        return Fail(usage);
}

void PrintPlugins()
{
    foreach (var plugin in PluginHost.PluginAssemblies)
    {
        Console.WriteLine($"plugin {plugin}");
        foreach (var (name, entry) in host.TimelineTypes.Where(t => t.Value.Plugin == plugin))
        {
            if (entry.Type != null)
            {
                Console.WriteLine($"  timeline type {name}: {entry.Type.GetDefaultDisplayName()}");
                foreach (var (key, value) in entry.Type.Properties)
                {
                    Console.WriteLine($"    {key}: {(value is Func<string> text ? text() : value is Delegate d ? d.Method.ReturnType.Name : value)}");
                }
            }

            if (entry.SourceType != null)
            {
                var source = entry.SourceType;
                Console.WriteLine($"  source type {name}: {source.GetDisplayName()}, help topic {source.HelpTopic}, icon {source.Icon32Path}, description {source.GetDescription?.Invoke()}");
            }

            foreach (var translation in entry.Translations)
            {
                Console.WriteLine($"    translation: {translation(host)}");
            }

            Console.WriteLine($"    activity: {entry.CreateActivity?.Invoke().GetType().Name}");
            Console.WriteLine($"    loader: {entry.Loader?.GetType().Name}");
            Console.WriteLine($"    fetcher: {entry.Fetcher?.GetType().Name}");
            try
            {
                Console.WriteLine($"    add-timeline view model: {entry.CreateViewModel?.Invoke().GetType().Name} (constructed)");
            }
            catch (Exception e)
            {
                Console.WriteLine($"    add-timeline view model: error: {e.GetBaseException().Message}");
            }
        }

        foreach (var (_, retriever, options) in host.Retrievers.Where(r => r.Plugin == plugin))
        {
            Console.WriteLine($"  document retriever {retriever.GetType().Name}: call order {options.CallOrder}, cache {options.DocumentCacheOption}");
        }

        foreach (var (_, provider) in host.StatusProviders.Where(p => p.Plugin == plugin))
        {
            Console.WriteLine($"  status provider {provider.GetType().Name}");
        }
    }
}

int DayView(string file, string from, string to)
{
    if (!TryTime(from, "yyyy-MM-ddTHH:mm", out var fromTime) || !TryTime(to, "yyyy-MM-ddTHH:mm", out var toTime) || !TryTimeline(file, out var timeline))
    {
        return Fail(usage);
    }

    var results = host.LoadDayView(timeline, fromTime, toTime);
    if (results.Count == 0)
    {
        Console.WriteLine($"no answer for timeline {timeline.DisplayName}");
    }

    foreach (var (result, error) in results)
    {
        if (error != null)
        {
            Console.WriteLine($"error for timeline {timeline.DisplayName}: {error.GetBaseException().Message}");
        }

        foreach (var activity in result?.Activities ?? [])
        {
            PrintActivity(activity);
        }
    }

    return 0;
}

int Activities(string file, string firstDay, string lastDay)
{
    if (!TryTime(firstDay, "yyyy-MM-dd", out var first) || !TryTime(lastDay, "yyyy-MM-dd", out var last) || !TryTimeline(file, out var timeline))
    {
        return Fail(usage);
    }

    try
    {
        foreach (var activity in host.ListActivities(timeline, first, last))
        {
            PrintActivity(activity);
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error for timeline {timeline.DisplayName}: {e.GetBaseException().Message}");
    }

    return 0;
}

int Document(string[] window)
{
    if (!int.TryParse(window[1], out var processId) || (window.Length > 3 && !int.TryParse(window[3], out _)))
    {
        return Fail(usage);
    }

    var (document, retriever) = host.GetDocument(new ApplicationInfo
    {
        ProcessName = window[0],
        ProcessId = processId,
        WindowTitle = window[2],
        ProductMajorPart = window.Length > 3 ? int.Parse(window[3]) : null,
    });
    Console.WriteLine(document == null
        ? "no document"
        : $"document group: {document.DocumentGroupName}\ndocument name: {document.DocumentName}\ndocument type: {document.DocumentType}\ndocument title: {document.Title}\nretriever: {retriever}");
    return 0;
}

int Status(string processName, string processId)
{
    if (!int.TryParse(processId, out var id))
    {
        return Fail(usage);
    }

    var status = host.GetStatus(processName, id);
    Console.WriteLine(status == null ? "no status" : $"status: {status}");
    return 0;
}

void PrintActivity(Activity activity)
{
    Console.WriteLine(string.Join('\t',
        activity.StartTime.ToString("yyyy-MM-ddTHH:mm"),
        activity.EndTime.ToString("yyyy-MM-ddTHH:mm"),
        $"{activity.Group?.DisplayName} (#{activity.Group?.Color:X6})",
        activity.DisplayName,
        activity.IsActive ? "active" : "inactive"));
}

bool TryTime(string text, string format, out DateTime time) =>
    DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

bool TryTimeline(string file, out Timeline timeline)
{
    timeline = null;
    try
    {
        timeline = host.LoadTimeline(file);
        return true;
    }
    catch (Exception e) when (e is IOException or ArgumentException or Newtonsoft.Json.JsonException)
    {
        Console.Error.WriteLine(e.Message);
        return false;
    }
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}
