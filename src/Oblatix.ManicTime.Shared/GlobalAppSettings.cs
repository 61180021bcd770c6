/*
 * Keeps the data folder's settings.json in memory and reloads it when the file is changed, created
 * or renamed. Each successful reload is pushed to subscribers of ObserveUpdates. Every read goes
 * through Get, which looks up one top-level key, and Settings, the database helpers and the
 * snapshot all build on it. Watcher events arrive on other threads, and the loaded object is
 * replaced as a whole rather than modified.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot, IDisposable
    {
        public const string FileName = "settings.json";

        private readonly string _dataDir;
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;
        private readonly BehaviorSubject<AppSettings> _updates;
        private JObject _values;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = Path.GetFullPath(dataDir);
            _path = Path.Combine(_dataDir, FileName);
            // A missing file gives empty settings. Unlike Reload, a malformed file here throws out
            // of the constructor.
            _values = Load();
            // The BehaviorSubject replays the latest settings to each new subscriber.
            _updates = new BehaviorSubject<AppSettings>(Settings);
            _watcher = new FileSystemWatcher(_dataDir, FileName) { EnableRaisingEvents = true };
            _watcher.Changed += (_, _) => Reload();
            _watcher.Created += (_, _) => Reload();
            _watcher.Renamed += (_, _) => Reload();
        }

        /// <summary>
        /// Built anew from the current values on every read.
        /// </summary>
        public AppSettings Settings => new AppSettings(new AppSettingsData
        {
            ServerTimelines = Get<global::ManicTime.Client.Synchronization.SettingsServerTimeline[]>("serverTimelines")
        });

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            // Returns this live object, so reads through the snapshot follow later reloads.
            return this;
        }

        public TimeSpan GetDefaultTimelineItemSpan(global::Shared.Storage.Timelines.ChangeLogs.Schema.ChangeLogSchemaType type)
        {
            return TimeSpan.FromMinutes(1);
        }

        public IObservable<AppSettings> ObserveUpdates()
        {
            return _updates.AsObservable();
        }

        public T Get<T>(string key)
        {
            var value = _values[key];
            // A missing key gives default(T). A dotted key such as
            // "database.Core.connectionString" is one property name, not a nested path.
            return value == null ? default(T) : value.ToObject<T>();
        }

        public string GetConnectionString(string databaseName, string databaseType)
        {
            return GetDatabaseSetting(databaseName, databaseType, "connectionString");
        }

        public string GetDatabaseSetting(string databaseName, string databaseType, string settingName)
        {
            // databaseType is not part of the key, so ("Core", any type, "connectionString") reads
            // "database.Core.connectionString".
            return Get<string>($"database.{databaseName}.{settingName}");
        }

        public string DataDir()
        {
            return _dataDir;
        }

        public string LogsDir()
        {
            return Path.Combine(_dataDir, "Logs");
        }

        public void Dispose()
        {
            _watcher.Dispose();
            _updates.OnCompleted();
        }

        private JObject Load()
        {
            return File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path)) : new JObject();
        }

        private void Reload()
        {
            try
            {
                // A read error or half-written JSON keeps the previous values and publishes
                // nothing until a later file event loads cleanly.
                _values = Load();
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                return;
            }
            _updates.OnNext(Settings);
        }
    }
}
