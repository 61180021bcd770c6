/*
 * Produces SQLite SQL text for an index that maps each entity id to its latest change sequence and
 * change type. Callers pass in the table name and bind the named parameters.
 */
using System.Collections.Generic;
using System.Data.Common;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
    public class SQLiteChangeLogEntityChangeByEntityIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
    {
        public string GetEntriesSql(string tableName, IEnumerable<string> entityIdParameters)
        {
            // The parameter names are joined with commas into the IN list, so @p0 and @p1 become
            // "in (@p0,@p1)".
            return string.Format("select EntityId, CurrentChangeSequence, CurrentChangeType " +
                "from {0} where EntityId in ({1}) ", tableName, string.Join(",", entityIdParameters));
        }

        public string CreateOrUpdateEntitySql(string tableName)
        {
            // With insert or replace, a row that conflicts with a uniqueness constraint is
            // replaced rather than failing, so one statement serves both create and update.
            return string.Format("insert or replace into {0}(EntityId, CurrentChangeSequence, CurrentChangeType) " +
                "values(@EntityId, @CurrentChangeSequence, @CurrentChangeType)", tableName);
        }

        public string CreateIndexTableSqlScript()
        {
            return ChangeLogDbScripts.CreateEntityChangeByEntityIdIndexTable;
        }
    }
}
