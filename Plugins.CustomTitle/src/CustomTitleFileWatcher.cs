/*
 * Raises Changed when one configured file is changed, created, deleted or renamed, or when its
 * folder is renamed while the file is inside it. Start builds two recursive FileSystemWatcher
 * instances rooted at the parent of the file's folder: one filtered by the file name, one catching
 * every rename below that root. Both handlers call RaiseChanged, which invokes the subscribers. A
 * shared lock guards building, teardown and the null check in the file handler, and Start always
 * calls Stop first, so a restart replaces the watchers instead of adding more.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;
using System.Threading;

namespace Plugins.CustomTitle
{
    public class CustomTitleFileWatcher
    {
        private readonly object _lockObject = new object();
        /// <summary>
        /// Seeded with a no-op delegate so RaiseChanged can call it without a null check; outside
        /// code cannot remove that no-op, so the field never becomes null.
        /// </summary>
        private EventHandler _changedEventHandler = (object _, EventArgs __) => { };

        private FileSystemWatcher? _fileWatcher;
        private FileSystemWatcher? _directoryWatcher;

        private readonly string _path;

        public event EventHandler Changed
        {
            // Lock-free add: combines the current delegate with the new one and retries the
            // CompareExchange until no other thread replaced the field in between.
            add
            {
                EventHandler handler;
                EventHandler currentHandler = _changedEventHandler;
                do
                {
                    handler = currentHandler;
                    currentHandler = Interlocked.CompareExchange(ref _changedEventHandler, handler + value, handler);
                }
                while (handler != currentHandler);
            }
            // Same retry loop as add, removing the handler instead.
            remove
            {
                EventHandler handler;
                EventHandler currentHandler = _changedEventHandler;
                do
                {
                    handler = currentHandler;
                    currentHandler = Interlocked.CompareExchange(ref _changedEventHandler, handler - value, handler);
                }
                while (handler != currentHandler);
            }
        }

        private readonly string _fileName;
        private readonly string _directoryName;
        private readonly string _upperDirectoryName;

        /// <summary>
        /// For C:\a\b\title.txt this gives title.txt, C:\a\b and C:\a; a file directly under a
        /// drive root leaves _upperDirectoryName null, and Start then logs the exception it causes.
        /// </summary>
        public CustomTitleFileWatcher(string path)
        {
            this._path = path;
            this._fileName = Path.GetFileName(path);
            this._directoryName = Path.GetDirectoryName(path);
            this._upperDirectoryName = Path.GetDirectoryName(_directoryName);
        }

        public void Start()
        {
            lock (_lockObject)
            {
                try
                {
                    // Monitor locks are re-entrant, so the lock Stop takes again on this thread
                    // does not block.
                    this.Stop();
                    _fileWatcher = new FileSystemWatcher(_upperDirectoryName, _fileName);
                    _fileWatcher.IncludeSubdirectories = true;
                    _fileWatcher.Changed += _fileWatcher_Event;
                    _fileWatcher.Created += _fileWatcher_Event;
                    _fileWatcher.Deleted += _fileWatcher_Event;
                    _fileWatcher.Renamed += _fileWatcher_Event;
                    _fileWatcher.EnableRaisingEvents = true;

                    // Rooted one level above the file's folder so that renaming the folder itself
                    // is reported.
                    _directoryWatcher = new FileSystemWatcher(_upperDirectoryName);
                    _directoryWatcher.IncludeSubdirectories = true;
                    _directoryWatcher.Renamed += _directoryWatcher_Renamed;
                    _directoryWatcher.EnableRaisingEvents = true;
                }
                catch (Exception e)
                {
                    // A failure, such as a missing folder, is logged and not rethrown, and any
                    // watcher built before it stays active.
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public void Stop()
        {
            lock (_lockObject)
            {
                if (_fileWatcher != null)
                {
                    // Raising is switched off before the handlers are detached and the watcher is
                    // disposed.
                    _fileWatcher.EnableRaisingEvents = false;

                    _fileWatcher.Changed -= _fileWatcher_Event;
                    _fileWatcher.Created -= _fileWatcher_Event;
                    _fileWatcher.Dispose();
                    _fileWatcher.Deleted -= _fileWatcher_Event;
                    _fileWatcher.Renamed -= _fileWatcher_Event;
                    _fileWatcher = null;
                }
                if (_directoryWatcher != null)
                {
                    _directoryWatcher.EnableRaisingEvents = false;

                    _directoryWatcher.Renamed -= _directoryWatcher_Renamed;
                    _directoryWatcher.Dispose();
                    _directoryWatcher = null;
                }
            }
        }

        private void _fileWatcher_Event(object sender, FileSystemEventArgs e)
        {
            bool isWatchedFile;
            lock (_lockObject)
            {
                // Events already queued after Stop find the field null and are dropped. The filter
                // matches the file name in any subfolder, so only the exact configured path
                // counts, ignoring case.
                isWatchedFile = _fileWatcher != null && string.Compare(e.FullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0;
            }

            // Raised outside the lock, so a subscriber that holds its own lock while it stops this
            // watcher (the retriever on dispose) cannot deadlock with this handler.
            if (isWatchedFile)
            {
                RaiseChanged();
            }
        }

        /// <summary>
        /// Matches three cases: the watched folder renamed away with the file still inside, another
        /// folder renamed to the watched name with the file inside, or the file itself renamed
        /// away. Renaming C:\a\x to C:\a\b, with title.txt inside, hits the second case.
        /// </summary>
        private void _directoryWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (string.Compare(e.OldFullPath, _directoryName, StringComparison.InvariantCultureIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, _fileName))
                || string.Compare(e.FullPath, _directoryName, StringComparison.InvariantCultureIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, _fileName))
                || string.Compare(e.OldFullPath, _path, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                RaiseChanged();
            }
        }

        /// <summary>
        /// Subscribers run in turn, so a slow one delays later ones.
        /// </summary>
        private void RaiseChanged()
        {
            // Runs on the watcher's thread, outside this watcher's lock.
            _changedEventHandler(this, EventArgs.Empty);
        }
    }
}
