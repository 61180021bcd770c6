/*
 * Implements the SQLite provider on Mono.Data.Sqlite. It reads or replaces the data source inside
 * connection strings, creates empty database files, opens connections, and classifies SQLite
 * exceptions. Each data source is passed through Paths.GetAbsolutePath before it is returned or
 * used, so callers get one consistent path form.
 */
using System;
using System.Data;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.SQLite.Mac
{
    public class MacSQLiteDatabaseProvider : ISQLiteDatabaseProvider
    {
        # region Interface members

        public string GetDatabasePath(string connectionString)
        {
            var builder = new Mono.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
            return Paths.GetAbsolutePath(builder.DataSource);
        }

        public string GetConnectionStringWithNewPath(string connectionString, string newPath)
        {
            var builder = new Mono.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
            // Other connection-string settings are kept because the builder only replaces the data
            // source.
            builder.DataSource = Paths.GetAbsolutePath(newPath);
            return builder.ConnectionString;
        }

        public void CreateDatabase(string databasePath)
        {
            Mono.Data.Sqlite.SqliteConnection.CreateFile(databasePath);
        }

        public IDbConnection CreateConnection(string connectionString)
        {
            var builder = new Mono.Data.Sqlite.SqliteConnectionStringBuilder(connectionString);
            // An empty or missing data source is left as is instead of being passed to
            // Paths.GetAbsolutePath.
            if (!String.IsNullOrEmpty(builder.DataSource))
            {
                builder.DataSource = Paths.GetAbsolutePath(builder.DataSource);   
            }
            return new Mono.Data.Sqlite.SqliteConnection(builder.ConnectionString);
        }

        public Shared.Storage.Databases.Sql.SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            var sqliteException = ex as Mono.Data.Sqlite.SqliteException;
            // A null or non-SQLite exception gives null, which means the error is unclassified.
            if (sqliteException == null)
            {
                return null;
            }

            // Any SQLite constraint error is reported as DuplicateValues, and every other code
            // gives null.
            if (sqliteException.ErrorCode == Mono.Data.Sqlite.SQLiteErrorCode.Constraint)
            {
                return Shared.Storage.Databases.Sql.SqlDatabaseExceptionType.DuplicateValues;
            }

            return null;
        }

        # endregion Interface members

    }
}
