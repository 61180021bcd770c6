/*
 * Implements the entity-change-by-entity-type-and-id index database interface and declares no
 * members of its own here.
 */
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabase : IChangeLogEntityChangeByEntityTypeAndIdIndexDatabase
    {
    }
}
