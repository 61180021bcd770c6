using System.IO;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot
    {
        public const string FileName = "settings.json";

        private readonly string _dataDir;
        private readonly JObject _values;

        public GlobalAppSettings(string dataDir)
        {
            _dataDir = Path.GetFullPath(dataDir);
            var path = Path.Combine(_dataDir, FileName);
            _values = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        }

        public T Get<T>(string key)
        {
            var value = _values[key];
            return value == null ? default(T) : value.ToObject<T>();
        }

        public string GetConnectionString(string databaseName, string databaseType)
        {
            return GetDatabaseSetting(databaseName, databaseType, "connectionString");
        }

        public string GetDatabaseSetting(string databaseName, string databaseType, string settingName)
        {
            return Get<string>($"database.{databaseName}.{settingName}");
        }

        public string DataDir()
        {
            return _dataDir;
        }
    }
}
