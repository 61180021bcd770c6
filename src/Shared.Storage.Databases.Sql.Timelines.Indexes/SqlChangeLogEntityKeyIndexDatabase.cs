/*
 * Keeps an SQL index table, one per change log, that maps an entity type and key value to an
 * entity id and the change sequence that last wrote it. CreateIndex builds the table. Update
 * replays a batch of changes into it by removing the entry for each key and, unless the change is
 * a delete, inserting a new one. GetEntityId reads an entry back. The table name comes from the
 * index provider, keyed by the change log key and this fixed index name.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityKeyIndexDatabase : IChangeLogEntityKeyIndexDatabase
    {
        /// <summary>
        /// Fixed index name passed to the table name lookup, so each change log gets its own
        /// EntityKey table.
        /// </summary>
        private const string IndexName = "EntityKey";

        private readonly ISqlChangeLogIndexDatabaseProvider _indexProvider;
        private readonly ISqlChangeLogEntityKeyIndexDatabaseProvider _provider;

        public SqlChangeLogEntityKeyIndexDatabase(ISqlChangeLogIndexDatabaseProvider indexProvider, ISqlChangeLogEntityKeyIndexDatabaseProvider provider)
        {
            _indexProvider = indexProvider;
            _provider = provider;
        }

        public void CreateIndex(IDatabaseQueryable queryable, string changeLogKey)
        {
            // The creation script is generic; its {TableName} placeholder is filled with this
            // change log's table name before it runs.
            queryable.ExecuteNonQuery(_provider.CreateIndexTableSqlScript().Replace("{TableName}", GetTableName(changeLogKey)));
        }

        public void Update(IDatabaseQueryable queryable, string changeLogKey, ChangeLogSchema schema, IEnumerable<Change> changes)
        {
            var tableName = GetTableName(changeLogKey);
            foreach (var change in changes)
            {
                // An entity type that is missing from the schema, or that has no key field, yields
                // null here, and the change is skipped.
                var keyFieldName = schema.EntityTypes.GetValueOrDefault(change.EntityType)?.KeyFieldName;
                // A change without new values falls back to its old values, so the key can still
                // be found for a delete.
                var values = change.NewValues ?? change.OldValues;
                // A change whose values do not contain the key field is left out of the index
                // entirely.
                if (keyFieldName == null || values == null || !values.Values.TryGetValue(keyFieldName, out var key))
                {
                    continue;
                }

                var entityParameters = new[]
                {
                    DbQueryParameter.Create("EntityType", change.EntityType),
                    DbQueryParameter.Create("EntityKeyHash", key.ToString())
                };
                // The entry for this type and key is removed before any insert, so a delete change
                // ends here with the entry gone and other changes replace it.
                queryable.ExecuteNonQuery(_provider.DeleteEntitySql(tableName), entityParameters);
                if (change.ChangeType != ChangeType.Delete)
                {
                    // The insert reuses the two key parameters and adds the change's sequence
                    // number and entity id.
                    queryable.ExecuteNonQuery(_provider.CreateEntitySql(tableName), entityParameters
                        .Append(DbQueryParameter.Create("CurrentChangeSequence", change.ChangeId.Sequence))
                        .Append(DbQueryParameter.Create("EntityId", change.EntityId))
                        .ToArray());
                }
            }
        }

        public int? GetEntityId(IDatabaseQueryable queryable, string changeLogKey, string entityType, string entityKey)
        {
            // The entity id is read from the second column; SingleOrDefault yields null when no
            // row matches and throws when more than one does.
            return queryable.Query(_provider.GetSql(GetTableName(changeLogKey)), r => (int?)r.GetInt32(1),
                    DbQueryParameter.Create("EntityType", entityType),
                    DbQueryParameter.Create("EntityKeyHash", entityKey))
                .SingleOrDefault();
        }

        private string GetTableName(string changeLogKey)
        {
            return _indexProvider.GetChangeLogIndexTableName(changeLogKey, IndexName);
        }
    }
}
