using Host;

// Hosts share the host's static state (its thread helper, the stand-in mailbox file) and tests set user folders: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Plugins.Tests;

/// <summary>A data folder of its own for each test, and a host that has loaded one plug-in from it.</summary>
public sealed class TestData : IDisposable
{
    public TestData()
    {
        Directory.CreateDirectory(Dir);
    }

    private readonly Dictionary<string, string?> _userFolders = new();

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));

    /// <summary>Makes the data folder the user folder that the variable names, until the test ends.</summary>
    public void UseAsUserFolder(string variable)
    {
        _userFolders[variable] = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, Dir);
    }

    public string File(string name, string text)
    {
        var path = Path.Combine(Dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public PluginHost Host(Type pluginType)
    {
        var host = new PluginHost(Dir);
        host.Load(pluginType.Assembly);
        return host;
    }

    public string ContentDir(Type pluginType) => Path.Combine(Dir, "Plugins", pluginType.Assembly.GetName().Name!, "Content");

    public void Dispose()
    {
        foreach (var (variable, value) in _userFolders) Environment.SetEnvironmentVariable(variable, value);
        Directory.Delete(Dir, true);
    }
}
