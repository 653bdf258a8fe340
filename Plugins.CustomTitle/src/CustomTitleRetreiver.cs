/*
 * Turns a tracked application's process name and window title into document info, using
 * tab-separated regex rules read from a local and a common rules file. GetDocument works under one
 * lock. It first checks a recent-file cache, then tries the rules for the process in order: the
 * title pattern yields the document group, and an optional document pattern yields the document
 * name. When the jump-list retriever is enabled, it can supply the document name instead. Rules
 * load lazily, and the first load starts a watcher on the local file whose change event clears the
 * rules so the next lookup rereads both files.
 */
using ManicTime.Api.Database;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System.Linq;
using System.Text.RegularExpressions;
using System;
using ManicTime.Client.Tracker;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using System.IO;
    
namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        // Fields

        private readonly object lockObject = new object();

        private readonly string commonRulesDir;

        private readonly string localRulesDir;

        private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;

        /// <summary>
        /// Consulted before any rule is matched; filled by GetDocument once a result is considered
        /// final.
        /// </summary>
        private readonly RecentFileCache cache;

        /// <summary>
        /// Created on the first read of LocalRulesFilePath and set back to null by
        /// DisposeRulesFileWatcher.
        /// </summary>
        private CustomTitleFileWatcher customTitleFileWatcher;

        private string localRulesFilePath;

        private string commonRulesFilePath;

        /// <summary>
        /// Null means not loaded yet; the change handler resets it to null to force a reload on the
        /// next lookup.
        /// </summary>
        private WindowRule[] rules;

        // Properties

        private string LocalRulesFilePath
        {
            get
            {
                // The field is assigned before InitRulesFileWatcher runs because that method reads
                // this property again; with the field already set, the nested read returns the
                // path instead of recursing. The field is never reset, so the watcher is set up
                // once.
                if(localRulesFilePath==null)
                {
                    localRulesFilePath = GetLocalRulesFilePath();

                    this.InitRulesFileWatcher();
                }

                return localRulesFilePath;
            }
        }

        private string CommonRulesFilePath
        {
            get
            {
                return commonRulesFilePath ?? (commonRulesFilePath = GetCommonRulesFilePath());
            }
        }

        private WindowRule[] Rules
        {
            get
            {
                // Local rules come first, so for the same process they are tried before common
                // ones. Union compares WindowRule by reference, so identical lines in both files
                // both stay. A missing or unreadable file contributes an empty array.
                return rules ?? (rules = LoadRules(this.LocalRulesFilePath).Union(LoadRules(this.CommonRulesFilePath)).ToArray());
            }
        }

        // Methods

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(this.commonRulesDir, "CustomTitle.rules");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(this.localRulesDir, "CustomTitle.rules");
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;

            this.localRulesDir = localRulesDir;

            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;

            this.cache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock(lockObject)
            {
                if(this.Rules != null)
                {
                    // A cache hit returns before any regex runs.
                    DocumentInfo documentInfoFromCache = this.cache.GetOrClearFromCache(application);

                    if (documentInfoFromCache != null)
                    {
                        return documentInfoFromCache;
                    }

                    // Process names match case-insensitively and rules are tried in array order;
                    // the first rule that yields a non-empty group wins, and a rule whose
                    // replacement pattern finds no match is skipped.
                    foreach (var rule in this.Rules.Where(rule => string.Equals(application.ProcessName, rule.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string documentGroupResult = "";

                        string documentNameResult = "";

                        if (rule.TitleReplacement != null)
                        {
                            // The group becomes the whole title with each match replaced, so text
                            // outside the match stays in the result.
                            if (!this.ApplyReplacement(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out string documentGroupValue))
                            {
                                continue;
                            }

                            documentGroupResult = documentGroupValue;
                        }
                        else
                        {
                            // The group is the first non-empty trimmed capture from group 1 on:
                            // pattern "(.*) - (.*)" on "a.txt - Editor" gives "a.txt". With no
                            // capture groups or no match, it stays empty and the rule is passed
                            // over below.
                            Match groupMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);

                            if (groupMatch.Success)
                            {
                                if (groupMatch.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < groupMatch.Groups.Count; i++)
                                    {
                                        documentGroupResult = groupMatch.Groups[i].ToString().Trim();

                                        if (!string.IsNullOrEmpty(documentGroupResult))
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // Without a document pattern, the document name repeats the group name.
                        if (rule.DocumentPattern == null)
                        {
                            documentNameResult = documentGroupResult;
                        }
                        else
                        {
                            if (rule.DocumentReplacement != null)
                            {
                                if (!this.ApplyReplacement(application.WindowTitle, rule.DocumentPattern, rule.DocumentReplacement, out string documentNameValue))
                                {
                                    continue;
                                }

                                documentNameResult = documentNameValue;
                            }
                            else
                            {
                                Match nameMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);

                                if (nameMatch.Success)
                                {
                                    if (nameMatch.Groups.Count >= 2)
                                    {
                                        for (int i = 1; i < nameMatch.Groups.Count; i++)
                                        {
                                            documentNameResult = nameMatch.Groups[i].ToString().Trim();

                                            if (!string.IsNullOrEmpty(documentNameResult))
                                            {
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // An empty group means this rule did not apply, so the loop moves to the
                        // next matching rule.
                        if (!string.IsNullOrEmpty(documentGroupResult))
                        {
                            if (this.jumpListRecentFileRetriever.IsEnabled)
                            {
                                (string jumpListRecentFile, bool jumpListRecentFileRetryExceeded) = 
                                    this.jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupResult, application.ProcessId.Value);

                                DocumentInfo documentInfo = new DocumentInfo() 
                                { 
                                    DocumentGroupName = documentGroupResult, 
                                    DocumentName = jumpListRecentFile ?? documentNameResult,
                                    DocumentType = "text/plain"
                                };

                                // While retries remain, the result is returned uncached so the
                                // next call asks the jump list again. After that, it is cached if
                                // a file was found, or if the cache's retry check returns true.
                                if (jumpListRecentFileRetryExceeded)
                                {
                                    if (jumpListRecentFile != null || this.cache.CheckJumpListFileRetryExceeded(true))
                                    {
                                        this.cache.Cache(application, documentInfo);
                                    }
                                }

                                return documentInfo;
                            }

                            DocumentInfo documentInfo2 = new DocumentInfo() 
                            { 
                                DocumentGroupName = documentGroupResult, 
                                DocumentName = documentNameResult,
                                DocumentType = "text/plain"
                            };

                            // Without the jump list the result is final and always cached.
                            this.cache.Cache(application, documentInfo2);

                            return documentInfo2;
                        }
                    }
                }

                // Reached when no rule for the process yields a non-empty group.
                return null;
            }
        }

        /// <summary>
        /// Returns false when the pattern never matches, which the caller treats as the rule not
        /// applying. Each match is replaced by Match.Result, so "$1" and similar substitutions
        /// work: input "Doc1 - Writer", pattern "(.*) - Writer", replacement "$1" gives "Doc1" and
        /// true.
        /// </summary>
        private bool ApplyReplacement(string inputString, string replacePattern, string replaceString, out string outputString)
        {
            int matchIndex = 0;

            outputString = Regex.Replace(inputString, replacePattern, (replaceMatch) =>
            {
                matchIndex++;

                return replaceMatch.Result(replaceString);
            });

            return matchIndex > 0; // If no matches found, than we should return false
        }

        public void Dispose()
        {
            // Taken under the lock so a change event or lookup cannot run against a watcher being
            // torn down.
            lock (this.lockObject)
            {
                this.DisposeRulesFileWatcher();
            }
        }

        private void InitRulesFileWatcher()
        {
            try
            {
                // Dropping any existing watcher first keeps a single subscription to the change
                // event.
                this.DisposeRulesFileWatcher();

                this.customTitleFileWatcher = new CustomTitleFileWatcher(this.LocalRulesFilePath);

                this.customTitleFileWatcher.Changed += this.OnCustomTitleFileWatcher_Changed;

                this.customTitleFileWatcher.Start();
            }
            catch (Exception ex)
            {
                // A watcher failure is logged and lookups continue with the rules already loaded,
                // without automatic reload.
                ApplicationLog.WriteError(ex);
            }
        }

        private void DisposeRulesFileWatcher()
        {
            if (this.customTitleFileWatcher != null)
            {
                this.customTitleFileWatcher.Changed -= this.OnCustomTitleFileWatcher_Changed;

                this.customTitleFileWatcher.Stop();

                this.customTitleFileWatcher = null;
            }
        }

        private void OnCustomTitleFileWatcher_Changed(object sender, EventArgs e)
        {
            lock (this.lockObject)
            {
                // Only the loaded rules are cleared; both files are reread lazily on the next
                // lookup.
                this.rules = null;
            }
        }

        /// <summary>
        /// Reads one rules file as UTF-8, retrying the read through IOHelper. A missing file leaves
        /// the text empty, which splits into one empty line that the filter drops, giving an empty
        /// array. Any exception is logged and also yields an empty array.
        /// </summary>
        private static WindowRule[] LoadRules(string rulesFilePath)
        {
            try
            {
                string fileData = "";

                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(rulesFilePath))
                    {
                        fileData = File.ReadAllText(rulesFilePath, System.Text.Encoding.UTF8);
                    }
                });

                // Lines starting with "*Regex" are skipped. A line is kept only if it has a tab
                // after position 0, which rules out lines with no tab or an empty first column.
                return
                    fileData
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.None)
                    .Where(s => s.StartsWith("*Regex") == false && s.IndexOfAny(new[] { '\t' }) > 0)
                    .Select(s =>
                    {
                        string[] items = s.Split('\t');

                        // Columns are tab-separated: 0 process name, 1 title pattern, 4 document
                        // pattern, 6 document replacement, 7 title replacement; other columns are
                        // ignored. Optional columns that are absent or blank become null.
                        return
                            new WindowRule()
                            {
                                ProcessName = items[0].Trim(),
                                TitlePattern = items[1].Trim(),
                                DocumentPattern = GetRuleField(items, 4),
                                TitleReplacement = GetRuleField(items, 7),
                                DocumentReplacement = GetRuleField(items, 6)
                            };
                    })
                    .Where(rule => IsValidPattern(rule.TitlePattern) && (rule.DocumentPattern == null || IsValidPattern(rule.DocumentPattern)))
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);

                return new WindowRule[0];
            }
        }

        /// <summary>
        /// A rule whose pattern does not parse is logged and left out, so that it cannot make every
        /// lookup for its process throw.
        /// </summary>
        private static bool IsValidPattern(string pattern)
        {
            try
            {
                _ = new Regex(pattern);
                return true;
            }
            catch (ArgumentException ex)
            {
                ApplicationLog.WriteError(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed column at index, or null when the line has too few columns or the
        /// column is blank. For a three-column line, index 4 gives null.
        /// </summary>
        internal static string GetRuleField(string[] items, int index)
        {
            if (items.Length <= index)
            {
                return null;
            }
          
            string normalizedItem = items[index]?.Trim();

            if (normalizedItem != null && string.IsNullOrEmpty(normalizedItem) == false)
            {
                return normalizedItem;
            }
        
            return null;
        }

        // Nested types

        private class WindowRule
        {
            /// <summary>
            /// Null optional properties mean "not used": no document pattern copies the group, and
            /// no replacement switches matching to capture groups.
            /// </summary>
            public string ProcessName { get; set; }

            public string TitlePattern { get; set; }

            public string DocumentPattern { get; set; }

            public string TitleReplacement { get; set; }

            public string DocumentReplacement { get; set; }
        }
    }
}
