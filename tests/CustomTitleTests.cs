/*
 * Checks the custom-title plug-in. Its tab-separated rules turn a window's process name and title
 * into a document. Rules come from a local file first and then a common one, and an optional
 * jump-list lookup can supply a full path. Tests either start a plugin host, so the plug-in does
 * its own start-up work, or build the retriever directly with Retriever. Answers are kept per
 * window, so a test changes the process id whenever it needs a fresh lookup.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Plugins.Tests;

public class CustomTitleTests : IDisposable
{
    private readonly TestData _data = new();

    public CustomTitleTests() => _data.UseAsUserFolder("XDG_CONFIG_HOME");

    public void Dispose() => _data.Dispose();

    private string LocalRules => Path.Combine(_data.ContentDir(typeof(CustomTitlePlugin)), "CustomTitle.rules");

    private static ApplicationInfo Window(string processName, int processId, string title) =>
        new() { ProcessName = processName, ProcessId = processId, WindowTitle = title };

    /// <summary>
    /// Each entry is a time and a path joined by a tab, one per line. The file replaces any earlier
    /// one.
    /// </summary>
    private void WriteJumpList(params string[] entries) =>
        _data.File(@"Microsoft\Windows\Recent\AutomaticDestinations/notepad.automaticDestinations-ms", string.Join("\n", entries));

    /// <summary>
    /// The common folder goes first and the local one second. Both rules files are rewritten on
    /// every call.
    /// </summary>
    private CustomTitleRetreiver Retriever(string localRules, string commonRules = "", bool jumpLists = false)
    {
        var jumpListRetriever = new JumpListRecentFileRetriever();
        jumpListRetriever.SetIsEnabled(jumpLists);
        _data.File("local/CustomTitle.rules", localRules);
        _data.File("common/CustomTitle.rules", commonRules);
        return new CustomTitleRetreiver(Path.Combine(_data.Dir, "common"), Path.Combine(_data.Dir, "local"), jumpListRetriever);
    }

    [Fact]
    public void Start_creates_the_rules_file_moves_old_rules_and_reads_the_setting()
    {
        using (_data.Host(typeof(CustomTitlePlugin)))
        {
            Assert.Equal("", File.ReadAllText(LocalRules));
        }

        // This start moves the legacy rules into CustomTitle.rules and deletes the legacy file.
        // Because the setting turns jump lists on, the window then gets the jump-list path instead
        // of the title part.
        _data.File("Plugins.CustomTitle.json", "notepad\t(.*) - Notepad");
        _data.File("settings.json", """{ "Plugins.CustomTitle.IsEnabled": true }""");
        using (var host = _data.Host(typeof(CustomTitlePlugin)))
        {
            Assert.Equal("notepad\t(.*) - Notepad", File.ReadAllText(LocalRules));
            Assert.False(File.Exists(Path.Combine(_data.Dir, "Plugins.CustomTitle.json")));
            WriteJumpList("2026-12-10T10:00:00Z\t/tmp/x/docs/a.txt");
            Assert.Equal("/tmp/x/docs/a.txt", host.GetDocument(Window("notepad", 100, "a.txt - Notepad")).Document.DocumentName);
        }

        // An empty legacy file is still deleted. The rule moved in by the previous start still
        // answers, and with the setting off the name is only the title part.
        _data.File("Plugins.CustomTitle.json", "");
        _data.File("settings.json", "{}");
        using (var host = _data.Host(typeof(CustomTitlePlugin)))
        {
            Assert.False(File.Exists(Path.Combine(_data.Dir, "Plugins.CustomTitle.json")));
            Assert.Equal("a.txt", host.GetDocument(Window("notepad", 100, "a.txt - Notepad")).Document.DocumentName);
        }
    }

    [Fact]
    public void Rules_give_documents_which_are_cached_while_the_window_keeps_its_title()
    {
        using (_data.Host(typeof(CustomTitlePlugin)))
        {
        }

        // The line starting with an asterisk and the line without a tab give no rule, since
        // neither *Regex nor an untitled notepad window is matched. For gedit the eighth field,
        // $2/$1, turns "a.txt (docs) - gedit" into the group docs/a.txt. For code the fifth field
        // takes proj as the name.
        File.WriteAllText(LocalRules, "*Regex\tnotepad\t(.*)\nno tab\nnotepad\t(.*) - Notepad\ngedit\t(.+) \\((.+)\\) - gedit\t\t\t\t\t\t$2/$1\ncode\t^(.+?) - \t\t\t - (.+) - Code$");
        using var host = _data.Host(typeof(CustomTitlePlugin));

        var notepad = host.GetDocument(Window("notepad", 100, "a.txt - Notepad"));
        Assert.Equal(("a.txt", "a.txt", nameof(CustomTitleRetreiver)), (notepad.Document.DocumentGroupName, notepad.Document.DocumentName, notepad.Retriever));
        Assert.Equal("docs/a.txt", host.GetDocument(Window("gedit", 101, "a.txt (docs) - gedit")).Document.DocumentGroupName);
        var code = host.GetDocument(Window("code", 102, "a.txt - proj - Code")).Document;
        Assert.Equal(("a.txt", "proj"), (code.DocumentGroupName, code.DocumentName));
        Assert.Null(host.GetDocument(Window("notepad", 100, "untitled")).Document);
        Assert.Null(host.GetDocument(Window("*Regex", 103, "x")).Document);
        // The rules are now empty, yet window 102 keeps its title and still gets proj.
        File.WriteAllText(LocalRules, "");
        Assert.Equal("proj", host.GetDocument(Window("code", 102, "a.txt - proj - Code")).Document.DocumentName);
    }

    [Fact]
    public void Edited_rules_file_changes_the_answer_for_the_next_window()
    {
        using var host = _data.Host(typeof(CustomTitlePlugin));
        File.WriteAllText(LocalRules, "notepad\t(.*) - Notepad");
        Assert.Equal("b.txt", host.GetDocument(Window("notepad", 100, "b.txt - Notepad")).Document.DocumentGroupName);

        File.WriteAllText(LocalRules, "notepad\tfile (.*) - Notepad");
        // A new process id each round avoids the kept answer. The loop polls up to 50 times, 100
        // ms apart, until the edited rule stops matching.
        for (var wait = 0; wait < 50 && host.GetDocument(Window("notepad", 200 + wait, "b.txt - Notepad")).Document != null; wait++) Thread.Sleep(100);

        Assert.Null(host.GetDocument(Window("notepad", 104, "b.txt - Notepad")).Document);
        Assert.Equal("b.txt", host.GetDocument(Window("notepad", 104, "file b.txt - Notepad")).Document.DocumentGroupName);
    }

    [Fact]
    public void Common_rules_come_after_local_ones_and_replacements_must_match()
    {
        // In the first notepad rule the fifth field, never, does not match, so that rule is
        // skipped. The second rule replaces a.txt with a.md inside the title, giving "a.md -
        // Notepad". The local wordpad rule fails, so the common one answers b.rtf.
        var retriever = Retriever(
            "notepad\t(.*) - Notepad\t\t\tnever\t\t$0\nnotepad\t(.*) - Notepad\t\t\t(.*)\\.txt\t\t$1.md\nwordpad\tnever\t\t\t\t\t\t$1\nvim\t(x)?(.*) - VIM",
            "notepad\tcommon (.*)\nwordpad\t(.*) - WordPad\nnotepad\t(.*)");

        Assert.Equal("a.md - Notepad", retriever.GetDocument(Window("notepad", 1, "a.txt - Notepad")).DocumentName);
        Assert.Equal("untitled", retriever.GetDocument(Window("notepad", 2, "untitled")).DocumentGroupName);
        Assert.Equal("b.rtf", retriever.GetDocument(Window("wordpad", 3, "b.rtf - WordPad")).DocumentGroupName);
        Assert.Equal("c.txt", retriever.GetDocument(Window("vim", 4, "c.txt - VIM")).DocumentGroupName);
    }

    [Fact]
    public void Jump_list_path_is_asked_again_until_the_retry_limit_and_then_cached()
    {
        var retriever = Retriever("notepad\t(.*) - Notepad", jumpLists: true);
        WriteJumpList("2026-12-01T10:00:00Z\t/tmp/old/a.txt", "2026-12-10T10:00:00Z\t/tmp/x/docs/a.txt");

        Assert.Equal("/tmp/x/docs/a.txt", retriever.GetDocument(Window("notepad", 1, "a.txt - Notepad")).DocumentName);
        // A failed jump-list lookup gives the title part but is not kept, so the same window gets
        // the path once an entry exists.
        Assert.Equal("z.txt", retriever.GetDocument(Window("notepad", 2, "z.txt - Notepad")).DocumentName);
        WriteJumpList("2026-12-11T10:00:00Z\t/tmp/y/z.txt");
        Assert.Equal("/tmp/y/z.txt", retriever.GetDocument(Window("notepad", 2, "z.txt - Notepad")).DocumentName);

        // Three failed lookups reach the limit, so after the entry is written the fourth call
        // still gives q.txt.
        for (var call = 0; call < 3; call++)
        {
            Assert.Equal("q.txt", retriever.GetDocument(Window("notepad", 3, "q.txt - Notepad")).DocumentName);
        }

        WriteJumpList("2026-12-12T10:00:00Z\t/tmp/y/q.txt");
        Assert.Equal("q.txt", retriever.GetDocument(Window("notepad", 3, "q.txt - Notepad")).DocumentName);
    }
}
