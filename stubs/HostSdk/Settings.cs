// Stand-in for the host application's SDK: the global settings, read from the host's settings.json.
using System;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.AppSettings
{
    /// <summary>The settings as they stood when the snapshot was taken.</summary>
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The setting under the key, or default(T) when it is missing.</summary>
        T Get<T>(string key);

        /// <summary>Where a day starts: the setting "dayStartShift" (a time span), else midnight.</summary>
        TimeSpan GetDayStartShift();

        /// <summary>The setting "dataDir", else the host's data folder.</summary>
        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly JObject _settings;

        public GlobalAppSettings(string dataDir, JObject settings)
        {
            _dataDir = dataDir;
            _settings = settings;
        }

        public TimeSpan DayStartShift => GetSnapshot().GetDayStartShift();

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(_dataDir, (JObject)_settings.DeepClone());

        /// <summary>
        /// Would call the handler with each new state of the settings; the stand-in's settings do not
        /// change while it runs, so the handler is never called.
        /// </summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler) => new Subscription();

        private sealed class Snapshot(string dataDir, JObject settings) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => settings.TryGetValue(key, out var value) ? value.ToObject<T>() : default;

            public TimeSpan GetDayStartShift() => TimeSpan.Parse(Get<string>("dayStartShift") ?? "0");

            public string DataDir() => Get<string>("dataDir") ?? dataDir;
        }

        private sealed class Subscription : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
