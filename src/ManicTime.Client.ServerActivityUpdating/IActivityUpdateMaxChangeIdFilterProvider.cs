/*
 * Contract for picking a maximum change id from a batch of changes under a schema, with an out
 * flag that signals whether to stop.
 */
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerActivityUpdating
{
    public interface IActivityUpdateMaxChangeIdFilterProvider
    {
        ManicTime.Storage.RandomSequence GetMaxChangeId(Change[] changes, ChangeLogSchema schema, out bool stop);
    }
}
