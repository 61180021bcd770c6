using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogIndexDatabase : IChangeLogIndexDatabase
    {
        public SqlChangeLogIndexDatabase(SqlDocumentDatabase documentDatabase, ISqlDatabaseProvider databaseProvider,
            ISqlChangeLogIndexDatabaseProvider provider)
        {
        }
    }
}
