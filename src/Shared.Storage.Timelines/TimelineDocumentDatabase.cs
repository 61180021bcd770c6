/*
 * Reads timeline records stored as JSON documents of type "Timeline" from a SQL-backed document
 * store. The SQL database is resolved once from the connection string. Each query opens its own
 * connection, deserializes every matching document and builds the array before the connection is
 * disposed.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines
{
    public class TimelineDocumentDatabase
    {
        public const string DocumentType = "Timeline";

        private readonly ISqlDatabase _database;
        private readonly SqlDocumentDatabase _documentDatabase;

        public TimelineDocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase, string connectionString)
        {
            _database = databaseProvider.GetDatabase(connectionString);
            _documentDatabase = documentDatabase;
        }

        public async Task<Timeline[]> GetTimelinesAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // ToArray runs inside the using block, so any lazy reading of results finishes
                // while the connection is still open.
                return _documentDatabase.Query(connection, DocumentType, query)
                    .Select(d => JsonConvert.DeserializeObject<Timeline>(d.Content))
                    .ToArray();
            }
        }
    }
}
