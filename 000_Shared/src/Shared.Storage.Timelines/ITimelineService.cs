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

        Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken);
    }
}
