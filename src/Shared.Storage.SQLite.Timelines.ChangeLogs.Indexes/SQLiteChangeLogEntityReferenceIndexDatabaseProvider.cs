/*
 * Produces SQLite SQL text for an index of reference pairs, where each row records that EntityId
 * is referenced by ReferencedByEntityId.
 */
using System.Data.Common;
using System.Linq;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
    public class SQLiteChangeLogEntityReferenceIndexDatabaseProvider : ISqlChangeLogEntityReferenceIndexDatabaseProvider
    {
        public string GetEntityIdSql(string tableName)
        {
            // The query only answers whether any row for the entity exists, so limit 1 stops it at
            // the first match.
            return string.Format("select EntityId from {0} where EntityId = @EntityId limit 1", tableName);
        }

        public string CreateEntitySql(string tableName)
        {
            return string.Format("insert into {0}(EntityId, ReferencedByEntityId) values(@EntityId, @ReferencedByEntityId)", tableName);

        }

        public string DeleteEntitySql(string tableName)
        {
            // Both columns are matched, so only this one pair is removed and other references to
            // the entity stay.
            return string.Format("delete from {0} where EntityId = @EntityId and ReferencedByEntityId = @ReferencedByEntityId", tableName);
        }

        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityReferenceIndexTable;
        }
    }
}
