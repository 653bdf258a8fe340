/*
 * Checks the socket plug-in, whose WebSocket server runs inside the plug-in host and caches
 * browser messages by process id. One test sends messages over a real connection and reads
 * documents and private or normal status back through the host. The other fills the static cache
 * directly and checks how each document type is turned into a document. The cache is static and
 * the server is shared through a class fixture, so both tests see the same state.
 */
using System.Net.WebSockets;
using System.Text;
using Host;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Socket;
using Xunit;

namespace Plugins.Tests;

/// <summary>The plug-in's server, started once as the host loads the plug-in.</summary>
public sealed class SocketHost : IDisposable
{
    public TestData Data { get; } = new();

    public PluginHost Host { get; }

    public SocketHost() => Host = Data.Host(typeof(SocketDocumentRetreiver));

    public void Dispose() => Data.Dispose();
}

/// <summary>
/// xUnit creates one SocketHost for all tests in this class and disposes it after them, so the
/// server is started only once.
/// </summary>
public class SocketTests(SocketHost server) : IClassFixture<SocketHost>
{
    private static ApplicationInfo Window(string processName, int processId) => new() { ProcessName = processName, ProcessId = processId };

    /// <summary>
    /// Writes straight into the server's static cache, bypassing the socket.
    /// </summary>
    private static void Put(int processId, BrowserMessage message) => DocumentSocketServer.DocumentCacheById[processId] = message;

    [Fact]
    public async Task Browser_messages_over_the_socket_give_documents_and_status()
    {
        using var client = new ClientWebSocket();
        // The port the plug-in's server listens on.
        await client.ConnectAsync(new Uri("ws://localhost:51324/"), CancellationToken.None);
        // The second message has no ProcessId and names its process through the server's mapping
        // for chrome. The lookups further down expect to find it under firefox with process id 77.
        foreach (var message in new[]
                 {
                     """{"ProcessName":"chrome","ProcessId":5000,"Title":"Docs","Url":"https://example.com/a/b","IsPrivate":false}""",
                     $$"""{"ProcessName":"{{DocumentSocketServer._mapProcessNames["chrome"]}}","Title":"x","Url":"https://example.org/","IsPrivate":true}""",
                 })
        {
            await client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        // Messages are handled asynchronously, so this polls up to 50 times at 100 ms, five
        // seconds in all, until the last message is visible.
        for (var wait = 0; wait < 50 && server.Host.GetStatus("firefox", 77) == null; wait++) await Task.Delay(100);

        var (document, retriever) = server.Host.GetDocument(Window("chrome", 5000));
        Assert.Equal(nameof(SocketDocumentRetreiver), retriever);
        // For a URL, the group is the host name and the page title is kept.
        Assert.Equal(("https://example.com/a/b", "example.com", DocumentInfo.TypeUrl, "Docs"),
            (document.DocumentName, document.DocumentGroupName, document.DocumentType, document.Title));
        Assert.Equal(ApplicationStatus.Normal, server.Host.GetStatus("chrome", 5000));
        Assert.Equal("https://example.org/", server.Host.GetDocument(Window("firefox", 77)).Document.DocumentName);
        // IsPrivate true gives Private status, whereas the first message's false gave Normal.
        Assert.Equal(ApplicationStatus.Private, server.Host.GetStatus("firefox", 77));
        Assert.Null(server.Host.GetDocument(Window("notepad", 1)).Document);
        Assert.Null(server.Host.GetStatus("notepad", 1));
    }

    [Fact]
    public void Messages_convert_by_their_document_type()
    {
        Put(1, new BrowserMessage { DocumentType = DocumentInfo.TypeFile, Document = "/tmp/x/a.txt" });
        Put(2, new BrowserMessage { DocumentType = DocumentInfo.TypeDomain, Document = "https://example.com/a" });
        Put(3, new BrowserMessage { DocumentType = "custom", DocumentName = "Report", DocumentGroup = "Reports" });
        Put(4, new BrowserMessage { DocumentType = DocumentInfo.TypeFile, Document = "not a path" });

        // The file path becomes a file URI, and its file name becomes the group.
        var file = DocumentSocketServer.GetDocument("edge", 1);
        Assert.Equal(("file:///tmp/x/a.txt", "a.txt"), (file.DocumentName, file.DocumentGroupName));
        Assert.Equal("example.com", DocumentSocketServer.GetDocument("edge", 2).DocumentGroupName);
        var named = DocumentSocketServer.GetDocument("edge", 3);
        Assert.Equal(("Report", "Reports"), (named.DocumentName, named.DocumentGroupName));
        // A file type whose document is not a path gives no document.
        Assert.Null(DocumentSocketServer.GetDocument("edge", 4));
        // Process 1 is in the cache, yet the status provider returns null for it.
        Assert.Null(new SocketStatusProvider().GetApplicationStatus(new ActiveProcess { ProcessName = "edge", ProcessId = 1 }, 0));
    }
}
