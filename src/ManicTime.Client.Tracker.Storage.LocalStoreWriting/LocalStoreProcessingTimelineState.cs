/*
 * Collects the changes generated for one timeline during an update. It starts from the timeline's
 * last change id and entity id and hands out following ids. AddChange records each change with its
 * entity key, and the Add helpers build delete, recreate and group changes on top of it. Group ids
 * resolve either from recorded keys or from pending group changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreProcessingTimelineState
    {
        /// <summary>
        /// Group key field name from the schema, used to write and match group keys in change
        /// values.
        /// </summary>
        private readonly string _groupKeyFieldName;

        private readonly List<Change> _changes = new List<Change>();
        /// <summary>
        /// A later AddChange for the same entity id overwrites its key here, while _changes keeps
        /// every change.
        /// </summary>
        private readonly Dictionary<int, object> _entityKeyByEntityId = new Dictionary<int, object>();
        private readonly Timeline _timelineBeforeUpdate;
        private RandomSequence _lastChangeId;
        private int _lastEntityId;

        public LocalStoreProcessingTimelineState(Timeline timeline)
        {
            _timelineBeforeUpdate = timeline;
            LastChangeIdBeforeUpdate = timeline.GetLastChangeId();

            _lastChangeId = LastChangeIdBeforeUpdate;

            LastEntityIdBeforeUpdate = GetLastEntityId(timeline);
            _lastEntityId = LastEntityIdBeforeUpdate;

            // The schema must define Activity and Group entity types, and Group needs a key field;
            // otherwise InvalidOperationException is thrown.
            var activityEntityType = timeline.Schema.EntityTypes
                .GetValueOrDefault(EntityTypes.Activity);

            if (activityEntityType == null)
            {
                throw new InvalidOperationException("Activity entity type does not exist for schema " +
                                                    timeline.Schema.Type);
            }

            var groupEntityType = timeline.Schema.EntityTypes
                .GetValueOrDefault(EntityTypes.Group);

            if (groupEntityType == null)
            {
                throw new InvalidOperationException("Group entity type does not exist for schema " +
                                                    timeline.Schema.Type);
            }

            if (groupEntityType.KeyFieldName == null)
            {
                throw new InvalidOperationException("Group entity type has no key field for schema " +
                                                    timeline.Schema.Type);
            }

            _groupKeyFieldName = groupEntityType.KeyFieldName;
        }

        /// <summary>
        /// Builds a minimal Timeline from stored ids, then runs the main constructor and its schema
        /// checks. A known change id becomes a single-id committed range, a null one leaves the
        /// range null, and a null entity id counts as 0.
        /// </summary>
        public LocalStoreProcessingTimelineState(LocalStoreChangeGenerator changeGenerator, ChangeLogSchema timelineSchema, string timelineKey,
            RandomSequence lastChangeId, int? lastEntityId)
            : this(new Timeline
            {
                TimelineKey = timelineKey,
                SchemaName = timelineSchema.Type.Name,
                PublicChangeLog = new ChangeLog
                {
                    CommitedRange = lastChangeId == null ? null : new ChangeIdRange(lastChangeId, lastChangeId),
                    EntityId = lastEntityId ?? 0
                }
            })
        {
        }

        public RandomSequence LastChangeIdBeforeUpdate { get; private set; }
        public int LastEntityIdBeforeUpdate { get; private set; }

        public string TimelineKey
        {
            get { return _timelineBeforeUpdate.TimelineKey; }
        }

        /// <summary>
        /// Returns a copy, so later AddChange calls don't alter it.
        /// </summary>
        public Change[] GetChanges() => _changes.ToArray();

        public KeyValuePair<int, object>[] GetEntityKeyByEntityId()
        {
            return _entityKeyByEntityId.ToArray();
        }

        public ChangeLogSchema TimelineSchema => _timelineBeforeUpdate.Schema;

        public string TimelineType => TimelineSchema.Type.Name;

        /// <summary>
        /// True when eventTime is at or before the current UTC time.
        /// </summary>
        public bool UpdateChangeTime(DateTime eventTime)
        {
            return eventTime <= DateTime.UtcNow;
        }

        /// <summary>
        /// Scans keys of every entity type using object Equals. Returns the first match in
        /// dictionary order, or null.
        /// </summary>
        public int? GetGroupIdByEntityKey(string groupKey)
        {
            return _entityKeyByEntityId
                .Where(e => Equals(e.Value, groupKey))
                .Select(e => (int?)e.Key)
                .FirstOrDefault();
        }

        /// <summary>
        /// change must be an EntityChange or the cast throws. It keeps the type, id and key, and
        /// passes the original NewValues where the Create calls below pass null.
        /// </summary>
        public void AddDeleteActivityChange(Change change, RandomSequence changeId)
        {
            AddChange(new Change(changeId, ChangeType.Delete, change.EntityType, change.EntityId, change.NewValues, null, DateTime.UtcNow),
                ((EntityChange)change).EntityKey);
        }

        public void AddRedoDeleteGroupChange(RandomSequence deletedChangeId, RandomSequence changeId, int entityId, string groupKey,
            int? localGroupId, ChangeType changeType)
        {
            // localGroupId wins over entityId: 7 and 3 gives 7, while null and 3 gives 3. The only
            // value is the group key.
            AddChange(new Change(changeId, changeType, EntityTypes.Group, localGroupId ?? entityId, null,
                EntityValues.CreateNonNullValues(new KeyValuePair<string, object>(_groupKeyFieldName, groupKey)), DateTime.UtcNow), groupKey);
        }

        public void AddRedoDeleteActivityChange(ITimelineService timelineService, string timelineKey, ChangeLogSchemaType schemaType,
            ActivityChange deleteChange, RandomSequence changeId)
        {
            // Recreates the deleted activity with its id, key and OldValues.
            AddChange(new Change(changeId, ChangeType.Create, deleteChange.EntityType, deleteChange.EntityId, null, deleteChange.OldValues,
                DateTime.UtcNow), deleteChange.EntityKey);
        }

        public bool ContainsChanges => _changes.Any();

        /// <summary>
        /// Searches pending Group changes rather than recorded keys. Returns the first match or
        /// null.
        /// </summary>
        public int? GetGroupIdByGroupKey(string groupKey)
        {
            return _changes
                .Where(c => c.EntityType == EntityTypes.Group
                            && c.NewValues.GetValue<string>(_groupKeyFieldName) == groupKey)
                .Select(c => (int?) c.EntityId)
                .FirstOrDefault();
        }

        /// <summary>
        /// A private change log's entity id wins: private 12 and public 9 gives 12; with no private
        /// log it gives 9.
        /// </summary>
        private int GetLastEntityId(Timeline timeline)
        {
            var privateEntityId = timeline.PrivateChangeLog?.EntityId;
            return privateEntityId != null ? privateEntityId.Value : timeline.PublicChangeLog.EntityId;
        }

        /// <summary>
        /// Starts a fresh sequence when there is no previous id; each call advances it.
        /// </summary>
        public RandomSequence UpdateLastChangeId()
        {
            _lastChangeId = _lastChangeId != null ? _lastChangeId.Next() : RandomSequence.CreateNew();
            return _lastChangeId;
        }

        /// <summary>
        /// Starting from 5, successive calls return 6, then 7.
        /// </summary>
        public int UpdateLastEntityId()
        {
            _lastEntityId = _lastEntityId + 1;
            return _lastEntityId;
        }

        public void AddChange(Change change, object entityKey)
        {
            _changes.Add(change);
            _entityKeyByEntityId[change.EntityId] = entityKey;
        }
    }
}
