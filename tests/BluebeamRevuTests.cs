/*
 * Checks the Bluebeam Revu document retriever against session cache files that each test writes
 * itself. WriteCache builds the binary file in a per-version folder under local application data,
 * which .NET on Unix takes from XDG_DATA_HOME, the variable the constructor hands to TestData.
 * Each test then asks for a document, either through a plugin host or from a bare retriever, using
 * a window record built by Revu.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.BluebeamRevu;
using Xunit;

namespace Plugins.Tests;

public class BluebeamRevuTests : IDisposable
{
    private readonly TestData _data = new();

    public BluebeamRevuTests() => _data.UseAsUserFolder("XDG_DATA_HOME");

    public void Dispose() => _data.Dispose();

    /// <summary>
    /// Field order is a uint, a long, then the uint entry count. Each entry is a long, a bool, the
    /// directory and file name as BinaryWriter's length-prefixed UTF-8 strings, the write time in
    /// ticks, an int and two more strings. The major version picks the folder.
    /// </summary>
    private string WriteCache(int major, params (string Directory, string FileName, DateTime LastWrite)[] entries)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $@"Bluebeam Software\Revu\{major}");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "MetadataCache_Session.rls");
        using var writer = new BinaryWriter(File.Create(path), Encoding.UTF8);
        writer.Write(1u);
        writer.Write(0L);
        writer.Write((uint)entries.Length);
        foreach (var entry in entries)
        {
            writer.Write(0L);
            writer.Write(false);
            writer.Write(entry.Directory);
            writer.Write(entry.FileName);
            writer.Write(entry.LastWrite.Ticks);
            writer.Write(1);
            writer.Write("description");
            writer.Write(" comment ");
        }

        return path;
    }

    private static ApplicationInfo Revu(string title, int major = 20) =>
        new() { ProcessName = "Revu", ProcessId = 4242, WindowTitle = title, ProductMajorPart = major };

    [Fact]
    public void Registered_retriever_answers_with_the_newest_file_of_the_title()
    {
        // Plan.pdf is listed twice and the /new entry has the later write time, so /new is
        // expected over /old. Spec.pdf must not match this title.
        WriteCache(20, ("/old", "Plan.pdf", new DateTime(2026, 1, 1)), ("/new", "Plan.pdf", new DateTime(2026, 6, 1)), ("/x", "Spec.pdf", new DateTime(2026, 3, 1)));
        using var host = _data.Host(typeof(BluebeamRevuRetriever));

        var (document, retriever) = host.GetDocument(Revu("Plan [Plan.pdf: Page 2] - Bluebeam Revu - x64"));

        Assert.Equal(nameof(BluebeamRevuRetriever), retriever);
        Assert.Equal("Plan.pdf", document.DocumentGroupName);
        Assert.Equal(Path.Combine("/new", "Plan.pdf"), document.DocumentName);
    }

    [Fact]
    public void Title_without_page_is_matched_by_the_second_pattern_and_others_find_nothing()
    {
        WriteCache(20, ("/x", "Spec.pdf", new DateTime(2026, 3, 1)));
        var retriever = new BluebeamRevuRetriever();

        // Only the title pattern without a page part can match here. Plain "Spec" names no file in
        // brackets, major 21 has no cache folder, and a process other than Revu is not answered
        // even when its title looks like Revu's.
        Assert.Equal("/x/Spec.pdf", retriever.GetDocument(Revu("Spec - [Spec.pdf] - Bluebeam Revu"))?.DocumentName);
        Assert.Null(retriever.GetDocument(Revu("Spec")));
        Assert.Null(retriever.GetDocument(Revu("Spec - [Spec.pdf] - Bluebeam Revu", 21)));
        Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "Spec - [Spec.pdf] - Bluebeam Revu", ProductMajorPart = 20 }));
    }

    [Fact]
    public void Cache_file_is_read_again_when_its_write_time_changes()
    {
        var path = WriteCache(20, ("/old", "Plan.pdf", new DateTime(2026, 1, 1)));
        var retriever = new BluebeamRevuRetriever();
        Assert.Equal("/old/Plan.pdf", retriever.GetDocument(Revu("Plan - [Plan.pdf] - Bluebeam Revu"))?.DocumentName);

        WriteCache(20, ("/new", "Plan.pdf", new DateTime(2026, 6, 1)));
        // Moving the write time a minute ahead makes it differ from the first read, even when both
        // writes fall within one timestamp step of the file system.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));

        Assert.Equal("/new/Plan.pdf", retriever.GetDocument(Revu("Plan - [Plan.pdf] - Bluebeam Revu"))?.DocumentName);
    }
}
