/*
 * Contract for creating, reading and changing timelines and querying their changes, implemented by
 * TimelineService. Write methods take the caller's expected last change id and fail when the
 * stored id differs, which gives optimistic concurrency. Query methods that take a where delegate
 * call it with a change's id and a reference id, so the caller chooses the comparison rule.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public interface ITimelineService
    {
        Task<string> CreateTimelineAsync(CreateTimeline timeline, CancellationToken cancellationToken);

        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

        Task<Timeline[]> GetAllLocalTimelinesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// expectedLastChangeId is checked against the private log's committed end when a private
        /// log exists, otherwise against the public log's; null matches a timeline that has nothing
        /// committed.
        /// </summary>
        Task<Timeline> AddChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, IEnumerable<Change> changes,
            SystemEnvironment environment, CancellationToken cancellationToken);

        Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken);

        Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// Here and in PreparePrivateChangesAsync, the expected id is checked against the public
        /// log only.
        /// </summary>
        Task<Timeline> UpdateTimelineAndPublicChangeLogAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes,
            CancellationToken cancellationToken);

        Task<TimelineChanges> PreparePrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// Both mode switches return false, and do nothing else, when the timeline is already in
        /// the requested state.
        /// </summary>
        Task<bool> ChangeToMasterIfRequiredAsync(Timeline timeline, CancellationToken cancellationToken);

        Task<bool> ChangeToReplicaIfRequiredAsync(Timeline timeline, ITimelineResetHandler resetHandler, CancellationToken cancellationToken);

        Task<IEnumerable<ActivityChange>> GetActivityChangesAfterFromTimelineWhereAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Func<RandomSequence, RandomSequence, bool> where, RandomSequence afterChangeId, CancellationToken cancellationToken);

        /// <summary>
        /// A null afterChangeId means no lower bound; maxCount caps the results after filtering.
        /// </summary>
        Task<IEnumerable<ActivityChange>> GetActivityChangesAfterByKeysAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Guid[] activityKeys, RandomSequence afterChangeId, int maxCount, CancellationToken cancellationToken);

        Task<ActivityChange> GetLastActivityByKeyBeforeAsync(string timelineKey, ChangeLogSchemaType schemaType, Guid activityKey,
            DateTimeOffset time, CancellationToken cancellationToken);

        Task<ActivityChange> GetFirstActivityByKeyAsync(string timelineKey, ChangeLogSchemaType schemaType, Guid activityKey,
            Func<RandomSequence, RandomSequence, bool> where, CancellationToken cancellationToken);

        Task<TimelineGroupChanges> GetGroupsChangesFromTimelineWhereAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Func<RandomSequence, RandomSequence, bool> where, RandomSequence afterChangeId, CancellationToken cancellationToken);

        Task<TimelineApplicationChanges> GetApplicationChangesFromTimelineWhereAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Func<RandomSequence, RandomSequence, bool> where, RandomSequence fromChangeId, RandomSequence toChangeId, CancellationToken cancellationToken);

        Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken);
    }
}
