/*
 * Finds the full path of a recently used file by its name in the user's jump lists, and counts per
 * process how often a name went unfound. ReadJumpLists keeps parsed jump lists keyed by file path,
 * dropping deleted files and reloading changed ones. GetRecentFilePathDocument queries them under
 * one lock that also guards the retry table, since both dictionaries are shared state.
 */
using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds a file's full path by its name among the recent files of the user's jump lists. Each
    /// jump-list file is read again only when it changed.
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// With 3, an unfound name gets (null, false), (null, false), then (null, true) on the
        /// third ask in a row.
        /// </summary>
        private const int MaxRetryCount = 3;

        private readonly object lockObject = new object();

        /// <summary>
        /// Keyed by jump-list file path; the timestamp is the file's last write time when it was
        /// loaded.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();

        /// <summary>
        /// Per process id: the name last asked for and how many times in a row it was not found.
        /// </summary>
        private readonly Dictionary<int, (string FileName, int Count)> retries = new Dictionary<int, (string, int)>();

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled)
        {
            this.IsEnabled = isEnabled;
        }

        /// <summary>
        /// The newest recent file of that name, and whether asking is over: the file was found, or
        /// the process asked for the name MaxRetryCount times in a row without it.
        /// </summary>
        public (string, bool) GetRecentFilePathDocument(string fileName, int processId)
        {
            lock (this.lockObject)
            {
                // Matching is on file name only, ignoring case; among entries of that name in any
                // list, the latest LastModified wins.
                string path = this.ReadJumpLists()
                    .SelectMany(jumpList => jumpList.AutomaticDestination.Entries)
                    .Where(entry => string.Equals(Path.GetFileName(entry.Path), fileName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(entry => entry.LastModified)
                    .Select(entry => entry.Path)
                    .FirstOrDefault();

                if (path != null)
                {
                    this.retries.Remove(processId);

                    return (path, true);
                }

                // A different name from the same process restarts the count at 1.
                int count = this.retries.TryGetValue(processId, out var retry) && retry.FileName == fileName ? retry.Count + 1 : 1;

                this.retries[processId] = (fileName, count);

                return (null, count >= MaxRetryCount);
            }
        }

        private IEnumerable<AutomaticDestinationWithTimestamp> ReadJumpLists()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations");

            // A missing folder counts as no jump lists, which also empties the cache below.
            string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.automaticDestinations-ms") : Array.Empty<string>();

            // ToList copies the stale keys first, because removing entries while enumerating the
            // dictionary's keys would throw.
            foreach (string file in this.jumpLists.Keys.Except(files).ToList())
            {
                this.jumpLists.Remove(file);
            }

            foreach (string file in files)
            {
                DateTime timestamp = File.GetLastWriteTimeUtc(file);

                // A failed load keeps any earlier entry with its old timestamp, so the file is
                // tried again on the next call.
                if (!this.jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != timestamp)
                {
                    try
                    {
                        this.jumpLists[file] = new AutomaticDestinationWithTimestamp(AutomaticDestination.Load(file), timestamp);
                    }
                    catch (Exception exception)
                    {
                        ApplicationLog.WriteError(exception);
                    }
                }
            }

            // This is the dictionary's live view, enumerated by the caller while it still holds
            // the lock.
            return this.jumpLists.Values;
        }
    }
}
