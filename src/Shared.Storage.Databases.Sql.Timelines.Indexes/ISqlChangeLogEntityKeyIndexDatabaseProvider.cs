/*
 * Supplies entity key index SQL for a given table name; the creation script has a {TableName}
 * placeholder that callers fill in.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityKeyIndexDatabaseProvider
    {
        string GetSql(string tableName);

        string CreateEntitySql(string tableName);

        string DeleteEntitySql(string tableName);

        string CreateIndexTableSqlScript();
    }
}
