/*
 * Supplies the SQL text for a key/value Registry table in SQLite: a creation script, an existence
 * probe, and parameterised insert, update, delete and lookup statements. Update and delete match
 * both the key and @CurrentTimestamp, so a caller holding a stale timestamp changes no row.
 */
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.SQLite.DatabaseRegistry.Scripts;

namespace Shared.Storage.SQLite.DatabaseRegistry
{
    public class SQLiteDatabaseRegistryTableProvider : IDatabaseRegistryTableProvider
    {
        public string CreateScript()
        {
            return DatabaseRegistryScripts.CreateDatabaseRegistry;
        }

        public string TableExistsSql()
        {
            // sqlite_master lists schema objects, so this returns one row only when a table named
            // Registry exists and no rows otherwise.
            return "select 1 from sqlite_master where type='table' AND name='Registry'";
        }

        public string CreateSql()
        {
            return
                "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
        }

        public string UpdateSql()
        {
            return
                "update Registry set Value = @Value, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string DeleteSql()
        {
            return
                "delete from Registry where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string GetByKeySql()
        {
            return
                "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey = @RegistryKey";
        }

        public string GetByKeyStartSql()
        {
            // The SQL adds no wildcard, so prefix matching depends on the bound @RegistryKeyStart
            // value containing one.
            return
                "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
        }
    }
}
