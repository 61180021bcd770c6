/*
 * Gives change log index work transactions on the database named by the index provider's
 * connection string.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogIndexDatabase : IChangeLogIndexDatabase
    {
        private readonly ISqlDatabase _database;

        public SqlChangeLogIndexDatabase(SqlDocumentDatabase documentDatabase, ISqlDatabaseProvider databaseProvider,
            ISqlChangeLogIndexDatabaseProvider provider)
        {
            // The database is looked up once, at construction, and reused for every transaction
            // started afterwards.
            _database = databaseProvider.GetDatabase(provider.ConnectionString);
        }

        public Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            return _database.StartTransactionAsync(cancellationToken);
        }
    }
}
