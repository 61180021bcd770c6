/*
 * Reads the SQLite connection string for the Document database from the global settings snapshot
 * once, in the constructor, with the Other database type and a fixed file name; ConnectionString
 * then keeps that value.
 */
using Oblatix.ManicTime.Shared;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite.DocumentDb
{
    public class SQLiteDocumentDatabaseConnectionStringProvider : ISqlDocumentDatabaseConnectionStringProvider
    {
        public SQLiteDocumentDatabaseConnectionStringProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("Document",
                DatabaseTypes.Other, "ManicTimeCore.db");
        }

        public string ConnectionString { get; }
    }
}
