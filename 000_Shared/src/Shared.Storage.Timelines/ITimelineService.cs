using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        Task<string> CreateTimelineAsync(CreateTimeline timeline, CancellationToken cancellationToken);

        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        Task<Timeline[]> GetAllLocalTimelinesAsync(CancellationToken cancellationToken);

        Task<Timeline> AddChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, IEnumerable<Change> changes,
            SystemEnvironment environment, CancellationToken cancellationToken);

        Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken);

        Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        Task<Timeline> UpdateTimelineAndPublicChangeLogAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes,
            CancellationToken cancellationToken);

        Task<TimelineChanges> PreparePrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        Task<bool> ChangeToMasterIfRequiredAsync(Timeline timeline, CancellationToken cancellationToken);

        Task<bool> ChangeToReplicaIfRequiredAsync(Timeline timeline, ITimelineResetHandler resetHandler, CancellationToken cancellationToken);

        Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken);
    }
}
