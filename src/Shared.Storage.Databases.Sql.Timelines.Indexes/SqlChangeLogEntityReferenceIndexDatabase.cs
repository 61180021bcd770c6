/*
 * Implements the entity reference index database interface and adds no members of its own.
 */
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReference;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public class SqlChangeLogEntityReferenceIndexDatabase : IChangeLogEntityReferenceIndexDatabase
    {
    }
}
