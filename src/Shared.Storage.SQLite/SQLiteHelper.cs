/*
 * Builds a connection string from a path, resolving a relative path against the current directory.
 */
using System.IO;

namespace Shared.Storage.SQLite
{
    public static class SQLiteHelper
    {
        public static string CreateConnectionString(string databasePath)
        {
            return $"Data Source={Path.GetFullPath(databasePath)}";
        }
    }
}
