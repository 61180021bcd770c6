/*
 * Implements timeline storage over three stores: the document database for timeline records,
 * ITimelineDatabase for change logs, and an entity-key index written in its own transactions. A
 * timeline has a public change log, plus a private one created by ChangeToReplicaIfRequiredAsync,
 * and writes go to the private log when it exists. Mutating calls fetch the timeline, compare the
 * caller's expected last change id with the stored one, write, then update the index. Activity and
 * group queries load every change from both logs and filter in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    public class TimelineService : ITimelineService, ITimelineCache
    {
        private readonly ITimelineDatabase _timelineDatabase;
        private readonly TimelineDocumentDatabase _timelineDocumentDatabase;
        /// <summary>
        /// Supplies transactions only; the entity-key index operations go through
        /// _entityKeyIndexDatabase inside them.
        /// </summary>
        private readonly IChangeLogIndexDatabase _indexDatabase;
        private readonly IChangeLogEntityKeyIndexDatabase _entityKeyIndexDatabase;

        public TimelineService(ITimelineDatabase timelineDatabase, TimelineDocumentDatabase timelineDocumentDatabase,
            IChangeLogIndexDatabase indexDatabase, IChangeLogEntityKeyIndexDatabase entityKeyIndexDatabase)
        {
            _timelineDatabase = timelineDatabase;
            _timelineDocumentDatabase = timelineDocumentDatabase;
            _indexDatabase = indexDatabase;
            _entityKeyIndexDatabase = entityKeyIndexDatabase;
        }

        /// <summary>
        /// A null Key gets a hyphenated Guid, while the public log key uses the 32-digit "N" form.
        /// No committed range is set, so the new timeline reports a null last change id and the
        /// first AddChangesAsync must pass null. Type.Name becomes SchemaName, which
        /// Timeline.Schema resolves back later.
        /// </summary>
        public async Task<string> CreateTimelineAsync(CreateTimeline timeline, CancellationToken cancellationToken)
        {
            var newTimeline = new Timeline
            {
                TimelineKey = timeline.Key ?? Guid.NewGuid().ToString(),
                Name = timeline.Name,
                SchemaName = timeline.Type.Name,
                PublicChangeLog = new ChangeLog { Key = Guid.NewGuid().ToString("N") }
            };

            // The entity-key index is created and committed before the timeline record is written.
            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                _entityKeyIndexDatabase.CreateIndex(transaction, newTimeline.TimelineKey);
                transaction.Commit();
            }
            await _timelineDatabase.CreateTimelineAsync(newTimeline, cancellationToken).ConfigureAwait(false);

            return newTimeline.TimelineKey;
        }

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timelines = await _timelineDocumentDatabase
                .GetTimelinesAsync(new DocumentQuery { Keys = new[] { timelineKey } }, cancellationToken)
                .ConfigureAwait(false);
            // Returns null when no document has the key; SingleOrDefault throws if more than one
            // does.
            return timelines.SingleOrDefault();
        }

        public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            return _timelineDocumentDatabase.GetTimelinesAsync(DocumentQuery.All, cancellationToken);
        }

        /// <summary>
        /// Returns every stored timeline, the same result as GetTimelinesAsync and
        /// GetAllTimelinesAsync.
        /// </summary>
        public Task<Timeline[]> GetAllLocalTimelinesAsync(CancellationToken cancellationToken)
        {
            return GetTimelinesAsync(cancellationToken);
        }

        public Task<Timeline[]> GetAllTimelinesAsync(CancellationToken cancellationToken)
        {
            return GetTimelinesAsync(cancellationToken);
        }

        /// <summary>
        /// The write goes to the private log when one exists, otherwise to the public log, and
        /// GetLastChangeId checks the expected id against that same log. The index is then updated
        /// using the timeline the database returns.
        /// </summary>
        public async Task<Timeline> AddChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, IEnumerable<Change> changes,
            SystemEnvironment environment, CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertLastChangeId(timeline, timeline.GetLastChangeId(), expectedLastChangeId);

            // Materialized once so the same changes reach both the log and the index, and a lazy
            // sequence is enumerated only one time.
            var newChanges = changes.ToArray();
            timeline = await _timelineDatabase
                .AddChangesAsync(timeline, timeline.PrivateChangeLog ?? timeline.PublicChangeLog, newChanges, cancellationToken)
                .ConfigureAwait(false);
            await UpdateEntityKeyIndexAsync(timeline, newChanges, cancellationToken).ConfigureAwait(false);
            return timeline;
        }

        /// <summary>
        /// The expected id is checked against the public log's end. Private changes with the same
        /// ChangeId as an incoming change are dropped and the rest stay private: private A, B, C
        /// with incoming B keeps A and C. Only the incoming changes reach the index.
        /// </summary>
        public async Task<Timeline> UpdateTimelineAndPublicChangeLogAsync(string timelineKey, RandomSequence expectedLastChangeId, Change[] changes,
            CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertLastChangeId(timeline, timeline.PublicChangeLog.CommitedRange?.To, expectedLastChangeId);

            var privateChanges = await GetPrivateChangesAsync(timeline, cancellationToken).ConfigureAwait(false);
            // Each private change is compared with every incoming change, so the cost is the
            // product of both counts.
            timeline = await _timelineDatabase
                .UpdateChangesAsync(timeline, changes, privateChanges.Where(c => changes.All(p => p.ChangeId != c.ChangeId)).ToArray(), cancellationToken)
                .ConfigureAwait(false);
            await UpdateEntityKeyIndexAsync(timeline, changes, cancellationToken).ConfigureAwait(false);
            return timeline;
        }

        /// <summary>
        /// Renumbers all private changes to follow expectedLastChangeId and, if there are any,
        /// writes them back with no public changes. With expected id P and three private changes,
        /// the ids become P.Next() and onward. Every change is stored, but only the first
        /// maxChangeCount are returned.
        /// </summary>
        public async Task<TimelineChanges> PreparePrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount,
            CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            AssertLastChangeId(timeline, timeline.PublicChangeLog.CommitedRange?.To, expectedLastChangeId);

            var privateChanges = ChangeIdsAfter(await GetPrivateChangesAsync(timeline, cancellationToken).ConfigureAwait(false), expectedLastChangeId);
            if (privateChanges.Length > 0)
            {
                timeline = await _timelineDatabase.UpdateChangesAsync(timeline, new Change[0], privateChanges, cancellationToken).ConfigureAwait(false);
            }
            return new TimelineChanges(timeline, privateChanges.Take(maxChangeCount).ToArray());
        }

        /// <summary>
        /// With a private log present, its changes are renumbered to continue after the public
        /// log's committed end, or from a fresh RandomSequence when the public log has none, then
        /// passed to ChangeToMasterAsync.
        /// </summary>
        public async Task<bool> ChangeToMasterIfRequiredAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            if (timeline.PrivateChangeLog == null)
            {
                return false;
            }

            var privateChanges = await GetPrivateChangesAsync(timeline, cancellationToken).ConfigureAwait(false);
            await _timelineDatabase
                .ChangeToMasterAsync(timeline, ChangeIdsAfter(privateChanges, timeline.PublicChangeLog.CommitedRange?.To), cancellationToken)
                .ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// The new private log starts from the public log's EntityId, so entity ids continue from
        /// it. It has no committed range, so GetLastChangeId keeps reporting the public end until
        /// the private log commits.
        /// </summary>
        public async Task<bool> ChangeToReplicaIfRequiredAsync(Timeline timeline, ITimelineResetHandler resetHandler, CancellationToken cancellationToken)
        {
            if (timeline.PrivateChangeLog != null)
            {
                return false;
            }

            var privateChangeLog = new ChangeLog { Key = Guid.NewGuid().ToString("N"), EntityId = timeline.PublicChangeLog.EntityId };
            await _timelineDatabase.ChangeToReplicaAsync(timeline, privateChangeLog, cancellationToken).ConfigureAwait(false);
            return true;
        }

        public async Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            var changes = new List<Change>();
            // Both logs are searched for the same ids and the results are joined public first; a
            // missing private log is skipped.
            foreach (var changeLog in new[] { timeline.PublicChangeLog, timeline.PrivateChangeLog }.Where(c => c != null))
            {
                changes.AddRange(await _timelineDatabase.GetChangesAsync(changeLog, changeIds, cancellationToken).ConfigureAwait(false));
            }
            return new TimelineChanges(timeline, changes.ToArray());
        }

        /// <summary>
        /// Reads only the public log, unlike GetChangesAsync.
        /// </summary>
        public async Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            var changes = await _timelineDatabase
                .GetChangesAsync(timeline.PublicChangeLog, afterChangeId, maxChangeCount, cancellationToken)
                .ConfigureAwait(false);
            return new TimelineChanges(timeline, changes);
        }

        /// <summary>
        /// where receives each change id and afterChangeId. Reverse flips the read order, so the
        /// last private change comes first.
        /// </summary>
        public async Task<IEnumerable<ActivityChange>> GetActivityChangesAfterFromTimelineWhereAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Func<RandomSequence, RandomSequence, bool> where, RandomSequence afterChangeId, CancellationToken cancellationToken)
        {
            var changes = await GetActivityChangesAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            return changes.Where(c => where(c.ChangeId, afterChangeId)).Reverse().ToArray();
        }

        /// <summary>
        /// EntityKey is always a Guid here because GetActivityChangesAsync builds it with
        /// Guid.Parse. maxCount applies after filtering, in read order, so 0 yields an empty
        /// result.
        /// </summary>
        public async Task<IEnumerable<ActivityChange>> GetActivityChangesAfterByKeysAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Guid[] activityKeys, RandomSequence afterChangeId, int maxCount, CancellationToken cancellationToken)
        {
            var changes = await GetActivityChangesAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            return changes
                .Where(c => activityKeys.Contains((Guid)c.EntityKey) && (afterChangeId == null || c.ChangeId.Sequence > afterChangeId.Sequence))
                .Take(maxCount)
                .ToArray();
        }

        public async Task<ActivityChange> GetLastActivityByKeyBeforeAsync(string timelineKey, ChangeLogSchemaType schemaType, Guid activityKey,
            DateTimeOffset time, CancellationToken cancellationToken)
        {
            var changes = await GetActivityChangesAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // Takes the last non-delete change for the key at or before the time in UTC; 10:00 at
            // +02:00 compares as 08:00.
            return changes.LastOrDefault(c => (Guid)c.EntityKey == activityKey && c.ChangeType != ChangeType.Delete && c.Time <= time.UtcDateTime);
        }

        public async Task<ActivityChange> GetFirstActivityByKeyAsync(string timelineKey, ChangeLogSchemaType schemaType, Guid activityKey,
            Func<RandomSequence, RandomSequence, bool> where, CancellationToken cancellationToken)
        {
            var changes = await GetActivityChangesAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // Returns the earliest non-delete change for the key in read order, or null when there
            // is none.
            return changes.FirstOrDefault(c => (Guid)c.EntityKey == activityKey && c.ChangeType != ChangeType.Delete);
        }

        /// <summary>
        /// Reads all changes and keeps groups that pass where(change id, afterChangeId). Unlike
        /// activities, a group change without a "key" value is kept, with a null EntityKey.
        /// </summary>
        public async Task<TimelineGroupChanges> GetGroupsChangesFromTimelineWhereAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Func<RandomSequence, RandomSequence, bool> where, RandomSequence afterChangeId, CancellationToken cancellationToken)
        {
            var changes = await GetAllChangesAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            return new TimelineGroupChanges(changes
                .Where(c => c.EntityType == Shared.Storage.Timelines.ChangeLogs.Schema.EntityTypes.Group && where(c.ChangeId, afterChangeId))
                .Select(c => new EntityChange(c, (c.NewValues ?? c.OldValues)?.GetValueOrDefault<string>("key")))
                .ToArray());
        }

        public async Task<TimelineApplicationChanges> GetApplicationChangesFromTimelineWhereAsync(string timelineKey, ChangeLogSchemaType schemaType,
            Func<RandomSequence, RandomSequence, bool> where, RandomSequence fromChangeId, RandomSequence toChangeId, CancellationToken cancellationToken)
        {
            var changes = await GetActivityChangesAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            // Keeps changes where the delegate holds for fromChangeId but not for toChangeId; if
            // where means greater-than, from 5 and to 9 select ids 6 through 9.
            return new TimelineApplicationChanges(changes.Where(c => where(c.ChangeId, fromChangeId) && !where(c.ChangeId, toChangeId)).ToArray());
        }

        public async Task<int?> GetEntityIdByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken)
        {
            // The transaction only scopes the read and is disposed without Commit.
            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                return _entityKeyIndexDatabase.GetEntityId(transaction, timelineKey, entityType, entityKey);
            }
        }

        /// <summary>
        /// Loads both logs whole and puts public changes before private ones; callers rely on this
        /// order for First, Last, Take and Reverse.
        /// </summary>
        private async Task<Change[]> GetAllChangesAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var timeline = await GetExistingTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            var publicChanges = await _timelineDatabase.GetChangesAsync(timeline.PublicChangeLog, null, int.MaxValue, cancellationToken).ConfigureAwait(false);
            return publicChanges.Concat(await GetPrivateChangesAsync(timeline, cancellationToken).ConfigureAwait(false)).ToArray();
        }

        private async Task<ActivityChange[]> GetActivityChangesAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return (await GetAllChangesAsync(timelineKey, cancellationToken).ConfigureAwait(false))
                .Where(c => c.EntityType == Shared.Storage.Timelines.ChangeLogs.Schema.EntityTypes.Activity)
                .Select(c => (Change: c, Key: (c.NewValues ?? c.OldValues)?.GetValueOrDefault<string>("key")))
                .Where(c => c.Key != null)
                .Select(c => new ActivityChange(c.Change, Guid.Parse(c.Key)))
                .ToArray();
        }

        /// <summary>
        /// Both null passes, so a null expected id matches a log with nothing committed; any
        /// mismatch throws DBConcurrencyException naming both ids.
        /// </summary>
        private static void AssertLastChangeId(Timeline timeline, RandomSequence lastChangeId, RandomSequence expectedLastChangeId)
        {
            if (lastChangeId != expectedLastChangeId)
            {
                throw new DBConcurrencyException(
                    $"Timeline {timeline.TimelineKey} last change is {lastChangeId}, expected {expectedLastChangeId}.");
            }
        }

        /// <summary>
        /// The lambda writes each new id back into lastChangeId, so the next change calls Next() on
        /// it; a null start gives the first change RandomSequence.CreateNew(). Other fields are
        /// copied. ToArray runs the side-effecting lambda once per change, whereas enumerating a
        /// lazy query again would advance the ids further.
        /// </summary>
        private static Change[] ChangeIdsAfter(IEnumerable<Change> changes, RandomSequence lastChangeId)
        {
            return changes
                .Select(c => new Change(lastChangeId = lastChangeId?.Next() ?? RandomSequence.CreateNew(),
                    c.ChangeType, c.EntityType, c.EntityId, c.OldValues, c.NewValues, c.Time))
                .ToArray();
        }

        private async Task<Change[]> GetPrivateChangesAsync(Timeline timeline, CancellationToken cancellationToken)
        {
            // Returns an empty array when there is no private log, so callers need no null check.
            return timeline.PrivateChangeLog == null
                ? new Change[0]
                : await _timelineDatabase.GetChangesAsync(timeline.PrivateChangeLog, null, int.MaxValue, cancellationToken).ConfigureAwait(false);
        }

        private async Task UpdateEntityKeyIndexAsync(Timeline timeline, Change[] changes, CancellationToken cancellationToken)
        {
            // Runs in its own transaction after the change-log write; timeline.Schema throws if
            // SchemaName matches no single schema.
            using (var transaction = await _indexDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                _entityKeyIndexDatabase.Update(transaction, timeline.TimelineKey, timeline.Schema, changes);
                transaction.Commit();
            }
        }

        private async Task<Timeline> GetExistingTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // Turns a missing timeline into TimelineNotFoundException, so callers never see null.
            return await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
                ?? throw new TimelineNotFoundException(timelineKey);
        }
    }
}
