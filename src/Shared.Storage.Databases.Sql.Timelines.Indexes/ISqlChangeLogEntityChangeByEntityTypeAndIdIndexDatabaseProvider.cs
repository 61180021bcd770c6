/*
 * Declares no members; it serves only as a type to implement or resolve.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider
    {
    }
}
