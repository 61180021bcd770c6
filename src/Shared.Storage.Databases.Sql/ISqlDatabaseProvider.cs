/*
 * Returns a database for a connection string and maps provider exceptions to a known kind, if one
 * applies.
 */
using System;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabaseProvider
    {
        ISqlDatabase GetDatabase(string connectionString);

        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
    }
}
