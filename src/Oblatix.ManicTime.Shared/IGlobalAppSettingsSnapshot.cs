/*
 * Read-only view of settings: per-database values, the data and logs folders, and typed lookups by
 * key.
 */
namespace Oblatix.ManicTime.Shared
{
    public interface IGlobalAppSettingsSnapshot
    {
        string GetConnectionString(string databaseName, string databaseType);

        string GetDatabaseSetting(string databaseName, string databaseType, string settingName);

        string DataDir();

        string LogsDir();

        T Get<T>(string key);
    }
}
