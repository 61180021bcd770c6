/*
 * Runs the provider's document SQL on a given connection or transaction and maps rows and
 * parameters to and from DocumentMetadata. Create takes a new id from a sequence named after the
 * document type and starts the timestamp at 1. Update stamps the current UTC tick count as the new
 * timestamp and throws when no row changed. Query and Delete turn a DocumentQuery into numbered
 * parameters whose names the provider's SQL must use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.DocumentDb
{
    public class SqlDocumentDatabase
    {
        private readonly ISqlDocumentDatabaseProvider _provider;
        private readonly ISqlSequence _sequence;

        public SqlDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence)
        {
            _provider = provider;
            _sequence = sequence;
        }

        public (DocumentMetadata Metadata, string Content)[] Query(IDatabaseQueryable queryable, string documentType, DocumentQuery query)
        {
            // Columns are read by position (id, key, index value, owner, update time, timestamp,
            // content), so QuerySql must select them in this order.
            return queryable.Query(_provider.QuerySql(query),
                r => (new DocumentMetadata
                {
                    Id = r.GetString(0),
                    Key = GetNullableString(r, 1),
                    IndexValue = GetNullableString(r, 2),
                    Owner = GetNullableString(r, 3),
                    UpdatedUtcTime = r.GetDateTime(4),
                    Timestamp = r.GetInt64(5)
                }, r.GetString(6)),
                CreateQueryParameters(documentType, query));
        }

        public DocumentMetadata Create(IDatabaseQueryable queryable, string documentType, DocumentMetadata metadata, string content)
        {
            // The sequence is named "Document." plus the type, for example Document.Order, so each
            // type has its own id counter; the id is kept as text.
            metadata.Id = _sequence.GetNextValue(queryable, "Document." + documentType, 1).ToString();
            // New documents start at 1, while updates use tick counts, which are far larger.
            metadata.Timestamp = 1;
            metadata.UpdatedUtcTime = DateTime.UtcNow;
            // Create sends a single Timestamp parameter, while Update sends NewTimestamp and
            // Timestamp.
            queryable.ExecuteNonQuery(_provider.CreateDocumentSql(),
                CreateDocumentParameters(documentType, metadata, content)
                    .Append(DbQueryParameter.Create("Timestamp", metadata.Timestamp)).ToArray());
            return metadata;
        }

        public DocumentMetadata Update(IDatabaseQueryable queryable, string documentType, DocumentMetadata metadata, long? timestamp, string content)
        {
            // Ticks are 100-nanosecond units since year 1.
            metadata.Timestamp = DateTime.UtcNow.Ticks;
            metadata.UpdatedUtcTime = DateTime.UtcNow;
            var parameters = CreateDocumentParameters(documentType, metadata, content)
                .Append(DbQueryParameter.Create("NewTimestamp", metadata.Timestamp))
                .Append(DbQueryParameter.Create("Timestamp", timestamp));
            // The SQL variant depends on whether a key is set and whether an expected timestamp
            // was given; zero affected rows is raised as DBConcurrencyException naming the type
            // and id.
            if (queryable.ExecuteNonQuery(_provider.UpdateDocumentSql(metadata.Key != null, timestamp != null), parameters.ToArray()) == 0)
            {
                throw new DBConcurrencyException($"Document {documentType} {metadata.Id} was changed or deleted.");
            }
            return metadata;
        }

        public int Delete(IDatabaseQueryable queryable, string documentType, DocumentQuery query)
        {
            // Returns the number of rows the delete affected.
            return queryable.ExecuteNonQuery(_provider.DeleteDocumentSql(query), CreateQueryParameters(documentType, query));
        }

        private static string GetNullableString(IDataRecord record, int index)
        {
            // Returns null for a database NULL instead of calling GetString on it.
            return record.IsDBNull(index) ? null : record.GetString(index);
        }

        private static IEnumerable<DbQueryParameter> CreateDocumentParameters(string documentType, DocumentMetadata metadata, string content)
        {
            return new[]
            {
                DbQueryParameter.Create("DocumentType", documentType),
                DbQueryParameter.Create("Id", metadata.Id),
                DbQueryParameter.Create("Key", metadata.Key),
                DbQueryParameter.Create("IndexValue", metadata.IndexValue),
                DbQueryParameter.Create("Owner", metadata.Owner),
                DbQueryParameter.Create("Content", content),
                DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime)
            };
        }

        private static DbQueryParameter[] CreateQueryParameters(string documentType, DocumentQuery query)
        {
            // Order is DocumentType, then Timestamp only when set, then the numbered lists; Ids
            // ["7","9"] with Owners ["a"] gives DocumentType, Id1, Id2, Owner1.
            return new[] { DbQueryParameter.Create("DocumentType", documentType) }
                .Concat(query.Timestamp == null ? new DbQueryParameter[0] : new[] { DbQueryParameter.Create("Timestamp", query.Timestamp) })
                .Concat(CreateListParameters("Id", query.Ids))
                .Concat(CreateListParameters("Key", query.Keys))
                .Concat(CreateListParameters("IndexValue", query.Indexes))
                .Concat(CreateListParameters("Owner", query.Owners))
                .ToArray();
        }

        private static IEnumerable<DbQueryParameter> CreateListParameters(string name, IEnumerable<string> values)
        {
            // Names are numbered from 1, as in Key1, Key2; a null list yields no parameters.
            return (values ?? Enumerable.Empty<string>()).Select((v, i) => DbQueryParameter.Create(name + (i + 1), v));
        }
    }
}
