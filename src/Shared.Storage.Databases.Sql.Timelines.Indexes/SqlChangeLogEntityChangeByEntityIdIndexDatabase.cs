/*
 * Implements the entity-change-by-entity-id index database interface without adding any members of
 * its own.
 */
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityChangeByEntityIdIndexDatabase : IChangeLogEntityChangeByEntityIdIndexDatabase
    {
    }
}
