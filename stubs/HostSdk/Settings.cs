// Stand-in for the host application's SDK: the global settings, read from the host's settings.json.
using System;
using System.Collections.Generic;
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
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();
        private JObject _settings;

        public GlobalAppSettings(string dataDir, JObject settings)
        {
            _dataDir = dataDir;
            _settings = settings;
        }

        public TimeSpan DayStartShift => GetSnapshot().GetDayStartShift();

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(_dataDir, (JObject)_settings.DeepClone());

        /// <summary>Calls the handler with each new state of the settings until the subscription is disposed.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            lock (_subscribers) _subscribers.Add(handler);
            return new Subscription(() => { lock (_subscribers) _subscribers.Remove(handler); });
        }

        /// <summary>The host's change of the settings; a failing subscriber is logged and the others still run.</summary>
        public void Update(JObject settings)
        {
            _settings = settings;
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_subscribers) subscribers = _subscribers.ToArray();
            foreach (var subscriber in subscribers)
            {
                try
                {
                    subscriber(GetSnapshot());
                }
                catch (Exception e)
                {
                    Logging.ApplicationLog.WriteError(e);
                }
            }
        }

        private sealed class Snapshot(string dataDir, JObject settings) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) => settings.TryGetValue(key, out var value) ? value.ToObject<T>() : default;

            public TimeSpan GetDayStartShift() => TimeSpan.Parse(Get<string>("dayStartShift") ?? "0");

            public string DataDir() => Get<string>("dataDir") ?? dataDir;
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}
