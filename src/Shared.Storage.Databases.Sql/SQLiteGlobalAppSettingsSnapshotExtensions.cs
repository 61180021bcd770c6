using Oblatix.ManicTime.Shared;
using System;
using System.IO;

namespace Shared.Storage.Databases.Sql
{
    /// <summary>
    /// Helper methods to get the SQLite connection string from application settings
    /// </summary>
    public static class SQLiteGlobalAppSettingsSnapshotExtensions
    {
        /// <summary>
        /// Gets the SQLite connection string.
        /// </summary>
        /// <param name="appSettingsSnapshot">The app settings snapshot.</param>
        /// <param name="databaseName">Name of the database.</param>
        /// <param name="databaseType">Type of the database.</param>
        /// <param name="defaultDatabaseFileName">Default name of the database file.</param>
        public static string GetSQLiteConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot,
            string databaseName, string databaseType, string defaultDatabaseFileName = "ManicTimeCore.db")
        {
            string connectionString = appSettingsSnapshot.GetConnectionString(databaseName, databaseType);
            // A configured connection string always wins. Only when none is set is one built from
            // the data directory and a database file name.
            if (connectionString == null)
            {
                // The "name" database setting overrides the default file name. Without it, the
                // file is DataDir()/ManicTimeCore.db.
                string databaseFileName = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "name") ?? defaultDatabaseFileName;
                connectionString = Storage.SQLite.SQLiteHelper.CreateConnectionString(Path.Combine(appSettingsSnapshot.DataDir(), databaseFileName));
            }
            return connectionString;
        }
    }
}
