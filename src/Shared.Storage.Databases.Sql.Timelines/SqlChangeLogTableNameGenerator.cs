/*
 * Derives per-log table names: ChangeLog_, then the key with every character outside A-Z, a-z and
 * 0-9 replaced by an underscore, then another underscore and a suffix (Change, Content or
 * EntitySourceMap).
 */
using System.Text.RegularExpressions;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public static class SqlChangeLogTableNameGenerator
    {
        public static string TableNamePrefix => "ChangeLog_";

        public static string GetChangeLogChangeTableName(string changeLogKey)
        {
            return GetTableName(changeLogKey, "Change");
        }

        public static string GetChangeLogContentTableName(string changeLogKey)
        {
            return GetTableName(changeLogKey, "Content");
        }

        public static string GetEntitySourceMapTableName(string changeLogKey)
        {
            return GetTableName(changeLogKey, "EntitySourceMap");
        }

        internal static string ToIdentifier(string value)
        {
            // Example: "team log#1" becomes team_log_1, and both a-b and a.b become a_b; a null
            // value makes Regex.Replace throw.
            return Regex.Replace(value, "[^A-Za-z0-9]", "_");
        }

        private static string GetTableName(string changeLogKey, string tableName)
        {
            return $"{TableNamePrefix}{ToIdentifier(changeLogKey)}_{tableName}";
        }
    }
}
