/*
 * Builds index table names from a fixed prefix, the sanitized change log key and the index name.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public static class SqlChangeLogIndexTableNameGenerator
    {
        public static string TableNamePrefix => "ChangeLogIndex_";

        public static string GetChangeLogIndexTableName(string changeLogKey, string indexName)
        {
            // Example: key "a.b" with index EntityKey gives ChangeLogIndex_a_b_EntityKey.
            return $"{TableNamePrefix}{SqlChangeLogTableNameGenerator.ToIdentifier(changeLogKey)}_{indexName}";
        }
    }
}
