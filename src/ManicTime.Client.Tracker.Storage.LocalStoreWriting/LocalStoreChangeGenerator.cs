/*
 * Turns batches of activity commands (create, delete and time update) into change-log changes for
 * three local timelines: computer usage, application and document. On first use the timelines are
 * looked up or created, and their keys are cached by schema type name.
 * LockAndGetTimelinesForUpdateAsync has to run before CreateChangesByTimelineKeyAsync, because the
 * latter indexes that key dictionary for every schema and throws while it is empty.
 * CreateChangesByTimelineKeyAsync gives each timeline a processing state seeded with its last
 * change and entity ids, and passes every command through those states. CommitTimelineState then
 * writes the stored results into per-timeline LRU caches, which later batches read to skip store
 * lookups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.DocumentTracking;
using ManicTime.Client.Synchronization;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineEventFactory;
using ManicTime.Storage;
using Shared.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreChangeGenerator
    {
        /// <summary>
        /// Order matters: GetOrCreateTimelineKeysAsync returns keys in this order, and
        /// EnsureTimelinesExistAsync pairs them with these schemas by index.
        /// </summary>
        private static readonly ChangeLogSchema[] AllSchemas = {
            ChangeLogSchemas.ComputerUsage,
            ChangeLogSchemas.Application,
            ChangeLogSchemas.Document
        };

        /// <summary>
        /// Schema type name to timeline key. It is filled once, and its Count of zero is the only
        /// signal that initialization has not run yet.
        /// </summary>
        private readonly Dictionary<string, string> _timelineKeyByTimelineType = new Dictionary<string, string>();

        /// <summary>
        /// Document type key to folder id, matched case-insensitively. Document group changes use
        /// it.
        /// </summary>
        private readonly Dictionary<string, int> _folderIdsByFolderKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { DocumentTypes.WebSite, 2 }, // Web site
            { DocumentTypes.File, 3 } // File
        };

        /// <summary>
        /// Per timeline key, an LRU cache of at most 100 entries mapping each activity key to the
        /// newest change id known for it. The delete and update paths guard it by locking this
        /// outer dictionary.
        /// </summary>
        private readonly Dictionary<string, LruCache<Guid, RandomSequence>> _activityChangeIdCache = new Dictionary<string, LruCache<Guid, RandomSequence>>();
        /// <summary>
        /// Per timeline key, an LRU cache of at most 100 entries mapping group key to entity id. It
        /// receives ids found in the store by GetGroupIdAsync and ids of created groups committed
        /// through CommitTimelineState.
        /// </summary>
        private readonly Dictionary<string, LruCache<string, int?>> _groupIdCache = new Dictionary<string, LruCache<string, int?>>();
        private readonly GlobalAppSettings _appSettings;
        private readonly ITimelineService _timelineService;
        private readonly LocalStoreChangeFactory _changeFactory;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public LocalStoreChangeGenerator(GlobalAppSettings appSettings, ITimelineService timelineService, LocalStoreChangeFactory changeFactory,
            TimelineLockService timelineLockService, IDeviceInfoReader deviceInfoReader)
        {
            _appSettings = appSettings;
            _timelineService = timelineService;
            _changeFactory = changeFactory;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
        }

        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(CancellationToken cancellationToken)
        {
            // Has to complete first, because the key array handed to the lock service is read from
            // the dictionary this fills.
            await EnsureTimelinesExistAsync(cancellationToken);
            return await _timelineLockService.LockAndGetTimelinesForUpdateAsync(_timelineKeyByTimelineType.Values.ToArray(), TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }

        private async Task EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            // Runs once, on the first call. The three dictionaries gain an entry per timeline
            // together, so every known key has both caches.
            if (_timelineKeyByTimelineType.Count == 0)
            {
                var timelineKeys = await GetOrCreateTimelineKeysAsync(AllSchemas, cancellationToken);
                for (int i = 0; i < AllSchemas.Length; i++)
                {
                    var timelineKey = timelineKeys[i];
                    _timelineKeyByTimelineType.Add(AllSchemas[i].Type.Name, timelineKey);
                    _activityChangeIdCache.Add(timelineKey, new LruCache<Guid, RandomSequence>(100));
                    _groupIdCache.Add(timelineKey, new LruCache<string, int?>(100));
                }
            }
        }

        /// <summary>
        /// Builds changes for all three timelines from one command batch. Create commands route by
        /// their own timeline details, while delete and update commands act only on the timeline
        /// types chosen here.
        /// </summary>
        public async Task<LocalStoreChangeGeneratorTimelineState[]> CreateChangesByTimelineKeyAsync(Timeline[] timelines, TimelineCommandType timelineCommandType, IEnumerable<object> commands, CancellationToken cancellationToken)
        {
            string[] timelineTypes = null;
            // For completed-timeline commands, only the types of the passed timelines take part.
            // For backup commands every known type does. Any other command type leaves
            // timelineTypes null.
            if (timelineCommandType == TimelineCommandType.StrippedTimelineCompleted || timelineCommandType == TimelineCommandType.TimelineCompleted)
            {
                timelineTypes = timelines.Select(t => t.Schema.Type.Name).ToArray();
            }
            else if (timelineCommandType == TimelineCommandType.StrippedBackupCompleted || timelineCommandType == TimelineCommandType.BackupCompleted)
            {
                timelineTypes = _timelineKeyByTimelineType.Keys.ToArray();
            }

            var stateByTimelineType = new Dictionary<string, LocalStoreProcessingTimelineState>();

            // A state exists for each schema even when its timeline is absent from the array.
            // Create commands can target any of them.
            foreach (var timelineSchema in AllSchemas)
            {
                string timelineKey = _timelineKeyByTimelineType[timelineSchema.Type.Name];
                var timeline = timelines.FirstOrDefault(t => t.TimelineKey == timelineKey);
                LocalStoreProcessingTimelineState state;
                if (timeline != null)
                {
                    // The timeline's current last ids seed the state, so ids allocated during
                    // processing continue from them.
                    state = new LocalStoreProcessingTimelineState(this, timelineSchema, timelineKey, timeline.LastChangeId, timeline.LastEntityId);
                }
                else
                {
                    // The timeline was not passed in, so the state starts with no previous ids.
                    state = new LocalStoreProcessingTimelineState(this, timelineSchema, timelineKey, null, null);
                }
                stateByTimelineType.Add(timelineSchema.Type.Name, state);
            }

            foreach (var command in commands)
            {
                await ProcessCommandAsync(command, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false);
            }

            // States that collected nothing are dropped. Each result keeps the ids from before
            // processing, plus the entity id to key map that CommitTimelineState needs to
            // translate changes back to keys.
            return stateByTimelineType.Values
                .Where(s => s.ContainsChanges)
                .Select(s => new LocalStoreChangeGeneratorTimelineState(s.TimelineKey, s.LastChangeIdBeforeUpdate, s.LastEntityIdBeforeUpdate, s.GetChanges(), s.GetEntityKeyByEntityId()))
                .ToArray();
        }

        /// <summary>
        /// Call only after the changes are stored. An unknown timeline key throws
        /// KeyNotFoundException. Activity creates and updates record their change id, and deletes
        /// evict the activity. Changes of other entity types are ignored.
        /// </summary>
        public void CommitTimelineState(string timelineKey, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            var groupIdCache = _groupIdCache[timelineKey];
            var activityChangeIdCache = _activityChangeIdCache[timelineKey];
            foreach (var c in timelineState.Changes)
            {
                if (c.EntityType == EntityTypes.Activity)
                {
                    // Activity entities are registered with Guid keys, so the cast expects every
                    // activity entity id in the map to resolve to a Guid.
                    var activityKey = (Guid)timelineState.EntityKeyByEntityId[c.EntityId];
                    switch (c.ChangeType)
                    {
                        case ChangeType.Create:
                        case ChangeType.Update:
                            activityChangeIdCache[activityKey] = c.ChangeId;
                            break;
                        case ChangeType.Delete:
                            activityChangeIdCache.Remove(activityKey);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                else if (c.EntityType == EntityTypes.Group)
                {
                    // Group changes in a state only come from creations, so any other type is
                    // rejected.
                    if (c.ChangeType != ChangeType.Create)
                    {
                        throw new ArgumentOutOfRangeException("Unexpected change type for group: " + c.ChangeType);
                    }

                    var groupKey = (string)timelineState.EntityKeyByEntityId[c.EntityId];
                    // Maps the group's key to the entity id it received, so later GetGroupIdAsync
                    // calls resolve it from the cache.
                    groupIdCache[groupKey] = c.EntityId;
                }
            }
        }

        /// <summary>
        /// Returns one key per schema, in input order. An existing local timeline of the same type
        /// name is reused. Otherwise a timeline is created with a new Guid key and gets any initial
        /// changes the factory supplies.
        /// </summary>
        private async Task<string[]> GetOrCreateTimelineKeysAsync(IEnumerable<ChangeLogSchema> timelineSchemas, CancellationToken cancellationToken)
        {
            var timelineKeyList = new List<string>();
            // All local timelines are read once, before the loop, and each schema is matched
            // against that list.
            var allTimelines = await _timelineService.GetAllLocalTimelinesAsync(cancellationToken).ConfigureAwait(false);

            foreach (var timelineSchema in timelineSchemas)
            {
                // When several local timelines share a type name, the first one listed is used.
                var timeline = allTimelines.FirstOrDefault(t => t.Schema.Type.Name == timelineSchema.Type.Name);

                if (timeline == null)
                {
                    // The UTC offset is taken for the current moment, so it reflects the device
                    // time zone's daylight state at creation time.
                    var systemEnvironment = new SystemEnvironment(
                        _deviceInfoReader.GetDeviceInfo().Timezone.GetUtcOffset(DateTimeOffset.Now));
                    var timelineDescription = new CreateTimeline
                    {
                        Name = timelineSchema.Type.Name,
                        Type = timelineSchema.Type,
                        ItemSpan = _appSettings.GetDefaultTimelineItemSpan(timelineSchema.Type),
                        Key = Guid.NewGuid().ToString(),
                        Clock = systemEnvironment,
                        Settings = new TimelineSettings
                        {
                            Clock = systemEnvironment.ClockSettings,
                            MinuteEventThreshold = 120
                        }
                    };
                    var timelineKey = await _timelineService.CreateTimelineAsync(timelineDescription, cancellationToken).ConfigureAwait(false);
                    var timelineChanges = _changeFactory.CreateTimelineChanges(timelineSchema.Type.Name).ToArray();
                    // Changes are added only when the factory returns at least one.
                    if (timelineChanges.Any())
                    {
                        await _timelineService.AddChangesAsync(timelineKey, null, timelineChanges, systemEnvironment, cancellationToken).ConfigureAwait(false);
                    }
                    timelineKeyList.Add(timelineKey);
                }
                else
                {
                    timelineKeyList.Add(timeline.TimelineKey);
                }
            }
            return timelineKeyList.ToArray();
        }

        /// <summary>
        /// Each handler gets the command cast with "as", so every handler except the one matching
        /// the runtime type sees null and returns false. The first match does the work. Command
        /// types none of them recognize are skipped without error.
        /// </summary>
        private async Task ProcessCommandAsync(object command, string[] timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (await ProcessCreateActivityEventAsync(command as CreateActivity, stateByTimelineType, cancellationToken).ConfigureAwait(false))
            {
            }
            else if (await ProcessDeleteActivityEventAsync(command as DeleteActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false))
            {
            }
            else if (await ProcessUpdateActivityTimeAsync(command as UpdateActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false))
            {

            }
        }

        private async Task<bool> ProcessCreateActivityEventAsync(CreateActivity createActivity, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (createActivity != null)
            {
                // OrderBy is stable and ranks "ManicTime/Applications" as 0, so application
                // details run first and the rest keep their relative order.
                foreach (var activityTimelineDetails in createActivity.TimelineDetails.OrderBy(t => t.TimelineType == "ManicTime/Applications" ? 0 : 1))
                {
                    var timelineState = stateByTimelineType[activityTimelineDetails.TimelineType];
                    // Group, category and labels are created before any id lookup, so the lookups
                    // below also see groups added earlier in this batch. Each group is created on
                    // its own timeline type, which may differ from the activity's.
                    await CreateGroupIfNotExistsAsync(activityTimelineDetails.Group, stateByTimelineType, cancellationToken).ConfigureAwait(false);
                    await CreateGroupIfNotExistsAsync(activityTimelineDetails.Category, stateByTimelineType, cancellationToken).ConfigureAwait(false);
                    await CreateGroupIfNotExistsAsync(activityTimelineDetails.Labels, stateByTimelineType, cancellationToken).ConfigureAwait(false);
                    // The id is resolved against the activity's timeline state, not the group's
                    // own timeline type.
                    int? groupId = activityTimelineDetails.Group != null ? await GetGroupIdAsync(timelineState, activityTimelineDetails.Group.Key, cancellationToken).ConfigureAwait(false) : null;
                    int? categoryId = activityTimelineDetails.Category != null ? await GetGroupIdAsync(timelineState, activityTimelineDetails.Category.Key, cancellationToken).ConfigureAwait(false) : null;
                    TimelineCommandGenerators.TimelineEventFactory.TimelineEventFactory eventFactory;
                    // Only application and document details can produce an activity. A detail for
                    // any other timeline type throws.
                    switch (timelineState.TimelineType)
                    {
                        case "ManicTime/Applications":
                            eventFactory = new TimelineCommandGenerators.TimelineEventFactory.Applications();
                            break;
                        case "ManicTime/Documents":
                            eventFactory = new TimelineCommandGenerators.TimelineEventFactory.DocumentTracking();
                            break;
                        default:
                            throw new InvalidOperationException($@"Unknown timeline type: ""{timelineState.TimelineType}""");
                    }
                    var change = eventFactory.Create(timelineState, createActivity.StartTime, createActivity.EndTime,
                        activityTimelineDetails.Title,
                        groupId,
                        categoryId,
                        activityTimelineDetails.Labels,
                        activityTimelineDetails.Notes,
                        activityTimelineDetails.Path,
                        activityTimelineDetails.Icon16,
                        activityTimelineDetails.Icon32, _changeFactory);
                    // Registering the change under the activity key lets CommitTimelineState map
                    // its entity id back to the Guid.
                    timelineState.AddChange(change, createActivity.ActivityKey);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// A null group is a no-op. When the key is absent from the cache, the batch state and the
        /// store, a create change is emitted. Its arguments are evaluated left to right, so a new
        /// change id is allocated before the new entity id.
        /// </summary>
        private async Task CreateGroupIfNotExistsAsync(TimelineGroup @group, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (@group != null)
            {
                var timelineState = stateByTimelineType[@group.TimelineType];
                var groupId = await GetGroupIdAsync(timelineState, @group.Key, cancellationToken).ConfigureAwait(false);
                if (groupId == null)
                {
                    Change change;
                    if (@group.TimelineType == "ManicTime/Applications")
                    {
                        change = _changeFactory.CreateApplicationGroupChange(
                                timelineState.TimelineSchema,
                                timelineState.UpdateLastChangeId(),
                                timelineState.UpdateLastEntityId(),
                                @group.Name, ColorHelper.ToRgbString(@group.Color), null, @group.Icon16, @group.Icon32, null, @group.Key, @group.FileName, @group.Company, @group.FullPath, @group.Description
                            );
                    }
                    else if (@group.TimelineType == "ManicTime/Documents")
                    {
                        // The group type maps to a folder key and then to a folder id. A folder
                        // key absent from _folderIdsByFolderKeys produces 0 through
                        // GetValueOrDefault. Only a null group type produces null.
                        string typeKey = @group.GroupType != null ? DocumentFolderKeyMapper.Get(@group.GroupType) : null;
                        change = _changeFactory.CreateDocumentGroupChange(
                                timelineState.UpdateLastChangeId(),
                                timelineState.UpdateLastEntityId(),
                                @group.Name, ColorHelper.ToRgbString(@group.Color), null, @group.Icon16, @group.Icon32, typeKey != null ? _folderIdsByFolderKeys.GetValueOrDefault(typeKey) : (int?)null, @group.Key, @group.GroupType, @group.FullPath
                            );
                    }
                    else
                    {
                        throw new InvalidOperationException($"Unknown timeline type: {@group.TimelineType}");
                    }
                    // Recorded under the group key, so the entity id maps back to that key on
                    // commit.
                    timelineState.AddChange(change, @group.Key);
                }
            }
        }

        /// <summary>
        /// For each selected timeline, loads activity changes up to a bound built from
        /// DeletionUntilTime's ticks and emits a delete change for each activity that is matched.
        /// An activity is matched when it is listed in Deletions, when the loaded change is its
        /// newest known one, and when it starts before the cutoff.
        /// </summary>
        private async Task<bool> ProcessDeleteActivityEventAsync(DeleteActivity deleteActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (deleteActivity != null)
            {
                foreach (var timelineType in timelineTypes)
                {
                    var timelineState = stateByTimelineType[timelineType];
                    var timelineKey = timelineState.TimelineKey;
                    var allActivityChanges = await _timelineService.GetActivityChangesAfterFromTimelineWhereAsync(timelineKey, timelineState.TimelineSchema.Type, ChangeLogSchemas.DeletionChangeIdAfter, new RandomSequence(long.MinValue, deleteActivity.DeletionUntilTime.Ticks, 0), cancellationToken).ConfigureAwait(false);
                    IEnumerable<Change> changes;

                    // The cache is shared across timelines and calls, so it is read and updated
                    // under the lock. The store query above runs outside the lock, because await
                    // cannot appear inside one.
                    lock (_activityChangeIdCache)
                    {
                        var activityChangeIdCache = _activityChangeIdCache[timelineState.TimelineKey];
                        // LINQ filters run in order, so UpdateChangeTime, which has a side effect
                        // on the state, is called only for non-delete changes that are current per
                        // the cache and listed in Deletions. A change counts as current when the
                        // id the cache returns for its activity equals its own change id.
                        changes = (from activityChange in allActivityChanges where activityChange.ChangeType != ChangeType.Delete let activityKey = (Guid)activityChange.EntityKey let lastActivityChangeId = activityChangeIdCache.Cache(activityKey, () => activityChange.ChangeId) where lastActivityChangeId == activityChange.ChangeId where deleteActivity.Deletions.Any(d => d.Contains(activityKey)) where timelineState.UpdateChangeTime(activityChange.EventTime) where !activityChange.StartTime.HasValue || activityChange.StartTime.Value < deleteActivity.DeletionUntilTime select activityChange).ToArray();
                    }

                    foreach (var change in changes)
                    {
                        switch (change.EntityType)
                        {
                            case EntityTypes.Activity:
                                // Every delete takes a fresh change id from the state.
                                timelineState.AddDeleteActivityChange(change, timelineState.UpdateLastChangeId());
                                break;
                            default:
                                // Only activity entities can be deleted here. Any other entity
                                // type throws.
                                throw new NotSupportedException(change.ToString());
                        }
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each selected timeline, finds the activity's change before the update timestamp and
        /// emits a change carrying the new start and end times. On the documents timeline, an
        /// uncategorized activity first has its deleted group restored. A missing target throws
        /// only on the application timeline. Other timelines skip it.
        /// </summary>
        private async Task<bool> ProcessUpdateActivityTimeAsync(UpdateActivity updateActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (updateActivity != null)
            {
                foreach (var timelineType in timelineTypes)
                {
                    var newStartTime = updateActivity.Start;
                    var newEndTime = updateActivity.End;
                    var changeTime = updateActivity.Timestamp;

                    var timelineState = stateByTimelineType[timelineType];
                    var timelineSchema = timelineState.TimelineSchema;
                    var timelineKey = timelineState.TimelineKey;
                    var activityKey = updateActivity.ActivityKey;

                    // 100 maximum changes is a arbitrary number, but as server never reports conflicts, in summer 2016 this should avoid known main sync problem: uploading more than 100 changes at once.
                    RandomSequence afterChangeId;
                    bool isActivityCached;
                    lock (_activityChangeIdCache)
                    {
                        isActivityCached = _activityChangeIdCache[timelineKey].TryGetValue(activityKey, out afterChangeId);
                    }
                    // When the activity is cached, up to 100 newer changes after the cached id are
                    // fetched and written back, so its cache entry reaches the newest stored
                    // change.
                    if (isActivityCached)
                    {
                        var activityKeys = new Guid[] { activityKey };
                        var changes = await _timelineService.GetActivityChangesAfterByKeysAsync(timelineKey, timelineSchema.Type, activityKeys, afterChangeId, 100, cancellationToken).ConfigureAwait(false);
                        lock (_activityChangeIdCache)
                        {
                            var activityChangeIdCache = _activityChangeIdCache[timelineKey];
                            foreach (var change in changes)
                            {
                                activityChangeIdCache[(Guid)change.EntityKey] = change.ChangeId;
                            }
                        }
                    }

                    var oldChange = await _timelineService.GetLastActivityByKeyBeforeAsync(timelineKey, timelineSchema.Type, activityKey, changeTime, cancellationToken).ConfigureAwait(false);
                    // Falls back to the activity's first change when nothing precedes the
                    // timestamp or the preceding change has no start time.
                    if (oldChange == null || oldChange.StartTime == null)
                    {
                        oldChange = await _timelineService.GetFirstActivityByKeyAsync(timelineKey, timelineSchema.Type, activityKey, ChangeLogSchemas.DeletionChangeIdAfter, cancellationToken).ConfigureAwait(false);
                    }

                    if (oldChange != null && oldChange.StartTime != null)
                    {
                        if (timelineState.UpdateChangeTime(oldChange.EventTime))
                        {
                            // Uncategorized document activities reference their group through
                            // groupId. That group must have a delete change among the loaded group
                            // changes, or this throws. The group is recreated with new change and
                            // entity ids, and the deleted application activity found between the
                            // group's change and its deletion is restored.
                            if (timelineState.TimelineType == "ManicTime/Documents" && oldChange.CategoryId == null)
                            {
                                var oldGroupId = oldChange.NewValues.GetValue<int>("groupId");
                                // The upper bound uses newEndTime's ticks. When newEndTime is
                                // null, it uses the ticks of the current time minus one hour.
                                var timelineChanges = await _timelineService.GetGroupsChangesFromTimelineWhereAsync(timelineKey, ChangeLogSchemas.Document.Type, ChangeLogSchemas.DeletionChangeIdAfter, new RandomSequence(long.MinValue, (newEndTime ?? DateTimeOffset.Now.AddHours(-1)).Ticks, 0), cancellationToken).ConfigureAwait(false);
                                var changes = timelineChanges.EntityKeyAndChangePairs.Where(g => g.EntityId == oldGroupId).ToArray();
                                // With no change for that group id, the key is null and the local
                                // id lookup below receives null.
                                var oldGroupKey = (string)changes.FirstOrDefault()?.EntityKey;
                                var localGroupId = timelineState.GetGroupIdByEntityKey(oldGroupKey);
                                var deleteChange = changes.FirstOrDefault(c => c.ChangeType == ChangeType.Delete);
                                if (deleteChange != null)
                                {
                                    timelineState.AddRedoDeleteGroupChange(deleteChange.ChangeId, timelineState.UpdateLastChangeId(), timelineState.UpdateLastEntityId(), oldGroupKey, localGroupId, ChangeType.Create);
                                    // Takes the last non-delete change in the returned order. Last
                                    // throws when the group has only delete changes.
                                    var groupChange = changes.Last(c => c.ChangeType != ChangeType.Delete);
                                    // Range example: a group change at (10, 20) and a delete at
                                    // (15, 25, 7) give a lower bound of (9, 19, 0) and an upper
                                    // bound of (16, 26, 7). Both changes are inside the range.
                                    var applicationChanges = await _timelineService.GetApplicationChangesFromTimelineWhereAsync(timelineKey, ChangeLogSchemas.Application.Type, ChangeLogSchemas.DeletionChangeIdAfter, new RandomSequence(groupChange.ChangeId.Id1 - 1, groupChange.ChangeId.Id2 - 1, 0), new RandomSequence(deleteChange.ChangeId.Id1 + 1, deleteChange.ChangeId.Id2 + 1, deleteChange.ChangeId.Id3), cancellationToken).ConfigureAwait(false);
                                    // First throws InvalidOperationException when no deleted
                                    // activity lies in that range.
                                    var activityChange = applicationChanges.ActivitiesWithGroups.First(c => c.ChangeType == ChangeType.Delete);
                                    timelineState.AddRedoDeleteActivityChange(_timelineService, timelineKey, timelineSchema.Type, activityChange, timelineState.UpdateLastChangeId());
                                }
                                else
                                {
                                    throw new InvalidOperationException("Delete change not found.");
                                }
                            }

                            // The new time change is derived from the old change and takes the
                            // next change id.
                            ActivityGroupChange change = _changeFactory.CreateActivityTimeChange(timelineState.UpdateLastChangeId(), newStartTime, timelineState.TimelineType, oldChange, newEndTime);

                            timelineState.AddChange(change, activityKey);
                        }
                    }
                    else if (timelineState.TimelineType == "ManicTime/Applications")
                    {
                        throw new InvalidOperationException("Target change not found.");
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lookup order is the LRU cache, then the groups created in this batch, then the store.
        /// Only store hits are cached here, and a null result is never cached, so a missing group
        /// is queried again on every call.
        /// </summary>
        private async Task<int?> GetGroupIdAsync(LocalStoreProcessingTimelineState timelineState, string groupKey, CancellationToken cancellationToken)
        {
            if (!_groupIdCache[timelineState.TimelineKey].TryGetValue(groupKey, out int? groupId))
            {
                groupId = timelineState.GetGroupIdByGroupKey(groupKey);
                if (groupId == null)
                {
                    groupId = await _timelineService.GetEntityIdByEntityKeyAsync(timelineState.TimelineKey, EntityTypes.Group, groupKey, cancellationToken).ConfigureAwait(false);
                    if (groupId != null)
                    {
                        _groupIdCache[timelineState.TimelineKey].Add(groupKey, groupId);
                    }
                }
            }
            return groupId;
        }
    }
}
