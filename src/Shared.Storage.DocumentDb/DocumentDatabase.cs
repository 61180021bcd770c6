/*
 * Stores and loads typed documents as JSON through SqlDocumentDatabase, using the CLR type's short
 * name as the document type. A type must be registered with Configure before get, create or
 * update, which look the configuration up and throw when it is missing. Reads use a plain
 * connection, while each write runs in its own transaction that is committed before returning.
 * After a write, the metadata returned by the store goes through the type's metadata writer, and
 * the result is handed back to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DocumentDb
{
    public class DocumentDatabase
    {
        private readonly ISqlDatabase _database;
        private readonly SqlDocumentDatabase _documentDatabase;
        /// <summary>
        /// Keyed by typeof(T) and holding a DocumentConfiguration&lt;T&gt; boxed as object;
        /// GetConfiguration casts it back.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> _configurations = new ConcurrentDictionary<Type, object>();

        public DocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase, string connectionString)
        {
            _database = databaseProvider.GetDatabase(connectionString);
            _documentDatabase = documentDatabase;
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            // Registering the same type again replaces the earlier configuration.
            _configurations[typeof(T)] = configuration;
        }

        public async Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Type.Name has no namespace, so two types with the same short name share rows;
                // ToArray deserializes everything before the connection is disposed.
                return _documentDatabase.Query(connection, typeof(T).Name, query)
                    .Select(d => configuration.UpdateDocumentMetadata(JsonConvert.DeserializeObject<T>(d.Content), d.Metadata))
                    .ToArray();
            }
        }

        public async Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The id is passed as null because Create assigns it from a sequence.
                var metadata = _documentDatabase.Create(transaction, typeof(T).Name, CreateMetadata(configuration, document, null),
                    JsonConvert.SerializeObject(document));
                // If Create throws, Commit is never reached.
                transaction.Commit();
                return configuration.UpdateDocumentMetadata(document, metadata);
            }
        }

        public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // GetId's result goes through Convert.ToString, so a numeric id 42 becomes "42";
                // the document's own timestamp is passed on as the expected value for the update.
                var metadata = _documentDatabase.Update(transaction, typeof(T).Name,
                    CreateMetadata(configuration, document, Convert.ToString(configuration.GetId(document))),
                    configuration.GetTimestamp(document), JsonConvert.SerializeObject(document));
                transaction.Commit();
                return configuration.UpdateDocumentMetadata(document, metadata);
            }
        }

        public async Task DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Delete needs no configuration, so it also works for unregistered types; the
                // affected row count is dropped.
                _documentDatabase.Delete(transaction, typeof(T).Name, query);
                transaction.Commit();
            }
        }

        private DocumentConfiguration<T> GetConfiguration<T>()
        {
            // Throws InvalidOperationException naming the type when Configure<T> was never called
            // for it.
            return _configurations.TryGetValue(typeof(T), out var configuration)
                ? (DocumentConfiguration<T>)configuration
                : throw new InvalidOperationException($"Document type {typeof(T).Name} is not configured.");
        }

        private static DocumentMetadata CreateMetadata<T>(DocumentConfiguration<T> configuration, T document, string id)
        {
            return new DocumentMetadata
            {
                Id = id,
                Key = configuration.GetKey(document),
                IndexValue = configuration.GetIndex(document),
                Owner = configuration.GetOwner(document)
            };
        }
    }
}
