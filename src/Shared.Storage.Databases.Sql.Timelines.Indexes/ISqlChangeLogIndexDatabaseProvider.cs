/*
 * Supplies the index connection string and the table name for each change log index.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogIndexDatabaseProvider
    {
        string ConnectionString { get; }

        string GetChangeLogIndexTableName(string changeLogKey, string indexName);
    }
}
