// Stand-in for the host application's SDK: logging, threads, caches, dates and colours as plug-ins call them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>The host's log; here it is standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteInfo(string message, params object[] args) => Write("INFO", message, args);

        public static void WriteError(string message, params object[] args) => Write("ERROR", message, args);

        public static void WriteError(Exception exception) => Write("ERROR", "{0}", new object[] { exception });

        private static void Write(string level, string message, object[] args)
        {
            var text = args.Length == 0 ? message : string.Format(message, args.Select(a => a is Exception e ? $"{e.GetType().Name}: {e.Message}" : a).ToArray());
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {text}");
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    using Finkit.ManicTime.Shared.Logging;

    public static class ThreadHelper
    {
        private static readonly object Gate = new object();
        private static int _pending;

        /// <summary>Runs the work on the thread pool; a failing work item is logged.</summary>
        public static void QueueUserWorkItem(Action work)
        {
            lock (Gate) _pending++;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
                finally
                {
                    lock (Gate)
                    {
                        _pending--;
                        Monitor.PulseAll(Gate);
                    }
                }
            });
        }

        /// <summary>Waits until every queued work item has ended; false on timeout.</summary>
        public static bool WaitForQueuedWork(TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            lock (Gate)
            {
                while (_pending > 0)
                {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(Gate, left)) return _pending == 0;
                }
            }

            return true;
        }
    }

    public static class IOHelper
    {
        /// <summary>Retries an action that fails with an IOException (a file in use), three tries in all.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates)
        {
            return candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }

    public static class UriParserHelper
    {
        public static Uri TryParse(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;
        }
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => red << 16 | green << 8 | blue;
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked by the key, the same for the same key in every run.</summary>
        public static int GetRandomColor(string key)
        {
            var hash = key.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            return hash & 0xFFFFFF;
        }
    }

    /// <summary>
    /// Keeps values by key; an entry older than maxAge is dropped when read. The stand-in takes
    /// setOptions, maxCacheSize, sizeGetter, cleanCheckInterval and hasPriority as given and does
    /// not use them.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly TimeSpan? _maxAge;
        private readonly Dictionary<TKey, (TValue Value, DateTime Added)> _entries = new();

        public LruCache(object setOptions, TimeSpan? maxAge, long? maxCacheSize, Func<TValue, long> sizeGetter, TimeSpan? cleanCheckInterval, bool hasPriority)
        {
            _maxAge = maxAge;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (_entries)
                {
                    _entries[key] = (value, DateTime.UtcNow);
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_entries)
            {
                if (key == null || !_entries.TryGetValue(key, out var entry))
                {
                    return default;
                }

                if (_maxAge.HasValue && DateTime.UtcNow - entry.Added > _maxAge.Value)
                {
                    _entries.Remove(key);
                    return default;
                }

                return entry.Value;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>Day D runs from D + shift to D + 1 + shift; a host day number counts days from DateTime.MinValue.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int date, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(date) + dayStartShift;

        public static DateTime AsEndDateTime(int date, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(date + 1) + dayStartShift;

        public static int ToDate(DateTime day) => (int)(day.Date.Ticks / TimeSpan.TicksPerDay);
    }

    public static class DayStartShiftExtensions
    {
        /// <summary>The day that the time belongs to.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        public static DateTime FromUnshiftedDateTime(DateTime time) => time.Date;
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/add-exchange-timeline";
        public const string HelpAddGoogleTimeline = "help/add-google-timeline";
        public const string AuthenticationIssues = "help/authentication-issues";
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    /// <summary>How an activity's tooltip and details read: its name, then the description where there is one.</summary>
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            GetPluginTooltipDescription(displayName, description);
    }
}

namespace Finkit.Collections
{
    public static class DictionaryExtensions
    {
        public static void AddRange<TKey, TValue>(IDictionary<TKey, TValue> target, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
            {
                target.Add(item.Key, item.Value);
            }
        }
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    using System.Runtime.InteropServices;

    public static class MarshalEx
    {
        /// <summary>There is no COM here: it fails as when no instance of the program runs.</summary>
        public static object GetActiveObject(string progId)
        {
            throw new COMException($"Operation unavailable: no running instance of {progId}", unchecked((int)0x800401E3));
        }
    }
}

namespace Finkit.ManicTime.Client.Async
{
    /// <summary>The host's application thread: work invoked on it runs one item at a time.</summary>
    public class ApplicationThread
    {
        private readonly object _gate = new object();

        public static ApplicationThread Current { get; } = new ApplicationThread();

        public T Invoke<T>(Func<T> work)
        {
            lock (_gate)
            {
                return work();
            }
        }
    }
}
