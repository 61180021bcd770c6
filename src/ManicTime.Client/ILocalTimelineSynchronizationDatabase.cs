/*
 * Local side of timeline synchronization. It is initialized with a timeline key only, hands out
 * private changes up to a maximum count against an expected last change id, and accepts public
 * changes.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client
{
    public interface ILocalTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
    {
        void Initialize(string timelineKey);
        Task<Change[]> PrepareAndGetPrivateChangesAsync(ManicTime.Storage.RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken);
        Task<TimelineSynchronizationState> AddPublicChangesAsync(ManicTime.Storage.RandomSequence expectedLastChangeId, Change[] changes, CancellationToken cancellationToken);
    }
}
