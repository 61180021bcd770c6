/*
 * Members shared by the local and remote synchronization databases: the timeline key, the current
 * timeline state, and paging through public changes after a change id, capped by a maximum count.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
    public interface ITimelineSynchronizationDatabase
    {
        string TimelineKey { get; }
        Task<TimelineSynchronizationState> GetTimelineStateAsync(CancellationToken cancellationToken);
        Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(ManicTime.Storage.RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);
    }
}
