/*
 * Persistence contract for timelines and their change logs as TimelineService uses it. Write
 * methods return the updated Timeline, which callers carry on with; reads return either a run of
 * changes after an id or specific ids from one log.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public interface ITimelineDatabase
    {
        Task CreateTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

        Task<Timeline> AddChangesAsync(Timeline timeline, ChangeLog changeLog, Change[] changes, CancellationToken cancellationToken);

        Task<Timeline> UpdateChangesAsync(Timeline timeline, Change[] publicChanges, Change[] privateChanges, CancellationToken cancellationToken);

        Task<Timeline> ChangeToReplicaAsync(Timeline timeline, ChangeLog privateChangeLog, CancellationToken cancellationToken);

        Task<Timeline> ChangeToMasterAsync(Timeline timeline, Change[] privateChanges, CancellationToken cancellationToken);

        /// <summary>
        /// TimelineService passes a null afterChangeId together with int.MaxValue to read a whole
        /// log.
        /// </summary>
        Task<Change[]> GetChangesAsync(ChangeLog changeLog, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken);

        Task<Change[]> GetChangesAsync(ChangeLog changeLog, RandomSequence[] changeIds, CancellationToken cancellationToken);
    }
}
