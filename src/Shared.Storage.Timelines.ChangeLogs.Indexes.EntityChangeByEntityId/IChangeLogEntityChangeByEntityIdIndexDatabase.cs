/*
 * Declares no members; it is an empty interface in this index namespace.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId
{
    public interface IChangeLogEntityChangeByEntityIdIndexDatabase
    {
    }
}
