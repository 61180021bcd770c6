/*
 * Empty interface: it declares no members, so implementers supply nothing.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
    {
    }
}
