/*
 * Checks the file-explorer document retriever, both as registered through the plug-in host and
 * when called directly. A window title that is a path gives the last folder name as group and the
 * full path as document name. A plain title is used for both, and an empty title or a process
 * other than explorer gives no document.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.FileExplorer;
using Xunit;

namespace Plugins.Tests;

public class FileExplorerTests
{
    /// <summary>
    /// Calls the retriever without a host, always with the same process id.
    /// </summary>
    private static DocumentInfo Explorer(string processName, string title) =>
        new FileExplorerRetriever().GetDocument(new ApplicationInfo { ProcessName = processName, ProcessId = 7, WindowTitle = title });

    [Fact]
    public void Registered_retriever_answers_with_the_open_folder()
    {
        using var data = new TestData();
        using var host = data.Host(typeof(FileExplorerRetriever));

        var (document, retriever) = host.GetDocument(new ApplicationInfo { ProcessName = "explorer", ProcessId = 7, WindowTitle = "/tmp/x/Projects" });

        Assert.Equal(nameof(FileExplorerRetriever), retriever);
        Assert.Equal(("Projects", "/tmp/x/Projects", DocumentInfo.TypeFile), (document.DocumentGroupName, document.DocumentName, document.DocumentType));
    }

    [Fact]
    public void Plain_title_is_name_and_group_and_empty_title_or_other_process_gives_nothing()
    {
        var plain = Explorer("explorer", "Downloads");

        Assert.Equal(("Downloads", "Downloads"), (plain.DocumentGroupName, plain.DocumentName));
        Assert.Null(Explorer("explorer", ""));
        Assert.Null(Explorer("notepad", "/tmp/x/Projects"));
    }
}
