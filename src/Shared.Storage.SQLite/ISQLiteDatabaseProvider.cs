/*
 * Abstracts SQLite file handling: maps connection strings to file paths and back, creates database
 * files and connections, and sorts exceptions into SqlDatabaseExceptionType values.
 */
using System;
using System.Data;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    public interface ISQLiteDatabaseProvider
    {
        string GetDatabasePath(string connectionString);
        string GetConnectionStringWithNewPath(string connectionString, string newPath);

        void CreateDatabase(string databasePath);
        IDbConnection CreateConnection(string connectionString);

        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
    }
}
