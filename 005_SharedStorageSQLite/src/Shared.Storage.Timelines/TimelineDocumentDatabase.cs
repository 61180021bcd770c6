using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines
{
    public class TimelineDocumentDatabase
    {
        public TimelineDocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase, string connectionString)
        {
        }
    }
}
