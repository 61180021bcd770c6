/*
 * Supplies the SQL text and table metadata the timeline database runs for change logs. It covers
 * reading change rows and content, creating and updating change log records, creating, clearing
 * and dropping each log's change and content tables, and naming those tables.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public interface ISqlTimelineDatabaseProvider
    {
        string ConnectionString { get; }

        string GetChangeRows(string changeLogKey);

        string GetContentSql(string changeLogKey);

        string CreateChangeLogSql();

        string UpdateChangeLogSql();

        string CreateChangeSql(string changeLogKey);

        DbTable ContentTable(string changeLogKey);

        string CreateChangeLogChangeTableSql(string changeLogKey);

        string CreateChangeLogContentTableSql(string changeLogKey);

        string DeleteAllChangesSql(string changeLogKey);

        string DeleteAllContentSql(string changeLogKey);

        string DeleteTableSql(string tableName);

        string GetChangeLogChangeTableName(string changeLogKey);

        string GetChangeLogContentTableName(string changeLogKey);
    }
}
