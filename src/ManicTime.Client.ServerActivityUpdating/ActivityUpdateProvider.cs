/*
 * Builds one incremental batch of activity, group, group-list and folder changes for a timeline,
 * resuming from the change id encoded in the caller's update token. GetActivityUpdatesAsync checks
 * the timeline's schema and fetches at most MaxChangeCount public changes after that id. It can
 * trim them through the injected filter and returns a new token pointing at the last change kept.
 * FillActivityUpdates then collapses the kept changes per entity and hands each entity type to
 * SetActivityState, which builds resources through the Create methods and writes them into the
 * result. Group and activity text data are serialized to XML by the serializer fields, which are
 * reused across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Xml;
using ManicTime.Client.ServerCommunication.Resources;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using EntityTypes = Shared.Storage.Timelines.ChangeLogs.Schema.EntityTypes;

namespace ManicTime.Client.ServerActivityUpdating
{
    public class ActivityUpdateProvider : IActivityUpdateProvider
    {
        /// <summary>
        /// Upper bound on changes fetched per call; a batch shorter than this is taken to mean the
        /// caller has caught up.
        /// </summary>
        private const int MaxChangeCount = 1000;

        private readonly ITimelineService _timelineService;
        /// <summary>
        /// Optional; when null, every fetched change is kept and the batch boundary is the last
        /// change's id.
        /// </summary>
        private readonly IActivityUpdateMaxChangeIdFilterProvider _changeIdFilter;

        private readonly MemoryXmlSerializer<ApplicationGroupTextData>
            _applicationGroupTextDataSerializer = new MemoryXmlSerializer<ApplicationGroupTextData>();

        private readonly MemoryXmlSerializer<DocumentGroupTextData> _documentGroupTextDataSerializer =
            new MemoryXmlSerializer<DocumentGroupTextData>();

        private readonly MemoryXmlSerializer<TagActivityTextData> _tagActivityTextDataSerializer =
            new MemoryXmlSerializer<TagActivityTextData>();

        public ActivityUpdateProvider(ITimelineService timelineService,
            IActivityUpdateMaxChangeIdFilterProvider changeIdFilter = null)
        {
            _timelineService = timelineService;
            _changeIdFilter = changeIdFilter;
        }

        /// <summary>
        /// Callers page by passing the returned UpdateData back in until IsFinished is true.
        /// </summary>
        public async Task<ActivityUpdates>
            GetActivityUpdatesAsync(string timelineKey, string updateData, CancellationToken cancellationToken)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken);

            if (timeline == null)
            {
                throw new InvalidOperationException($"Timeline '{timelineKey}' not found.");
            }

            // Only these four schema types are accepted; any other fails before any changes are
            // read.
            if (!timeline.Schema.Type.Name.IsAnyOf(ChangeLogSchemas.Application.Type.Name,
                ChangeLogSchemas.Document.Type.Name,
                ChangeLogSchemas.ComputerUsage.Type.Name,
                ChangeLogSchemas.Tag.Type.Name))
            {
                throw new InvalidOperationException(
                    $"Activity updates for timeline schema '{timeline.Schema.Type}' not supported.");
            }

            // updateData is the opaque token from the previous batch, decoded here into the change
            // id to continue after.
            var currentMaxChangeId = UpdateDataFormatter.Parse(updateData);

            var timelineChanges = await _timelineService
                .GetNewPublicChangesAsync(timelineKey, currentMaxChangeId, MaxChangeCount, cancellationToken)
                .ConfigureAwait(false);

            var changes = timelineChanges.Changes;
            // Stays false when no filter is set, so IsFinished then depends only on the batch
            // length.
            var isChangeCountEqualsMaxChangeCount = false;
            // The filter may choose an earlier cut-off than the last change, and its out flag
            // reports whether it alone marks the batch as finished.
            var maxChangeId = _changeIdFilter != null
                ? _changeIdFilter.GetMaxChangeId(changes, timeline.Schema,
                    out isChangeCountEqualsMaxChangeCount)
                : changes.Select(c => c.ChangeId).LastOrDefault();
            // TakeWhile relies on changes arriving in ascending sequence order and stops at the
            // first one past the cut-off; e.g. sequences 5, 6, 7 with a cut-off of 6 keep 5 and 6.
            // A null cut-off, as from an empty list, keeps nothing.
            var newChanges = maxChangeId == null
                ? new Change[0]
                : changes.TakeWhile(c => c.ChangeId.Sequence <= maxChangeId.Sequence).ToArray();
            
            // IsFinished: e.g. 400 changes fetched against the 1000 limit means finished, while
            // exactly 1000 means more may remain unless the filter said otherwise. When nothing is
            // kept, the incoming token is echoed back so the next call resumes from the same
            // point.
            var activityUpdates = new ActivityUpdates
            {
                IsFinished = isChangeCountEqualsMaxChangeCount || changes.Length < MaxChangeCount,
                UpdateData = !newChanges.Any() ? updateData : UpdateDataFormatter.Format(newChanges.Last().ChangeId)
            };

            FillActivityUpdates(activityUpdates, timeline, newChanges);

            return activityUpdates;
        }

        private void FillActivityUpdates(ActivityUpdates activityUpdates, Timeline timeline, Change[] changes)
        {
            if (changes.Length == 0)
            {
                return;
            }

            // Deletes are indexed by entity type, then entity id, keeping the last delete per id.
            var deleteChangeByEntityTypeAndId = changes
                .Where(c => c.ChangeType == ChangeType.Delete)
                .GroupBy(c => c.EntityType)
                .ToDictionary(g => g.Key, g => g
                    .GroupBy(c => c.EntityId)
                    .ToDictionary(g1 => g1.Key, g1 => g1.Last()));

            // Any entity deleted somewhere in this batch is dropped from creates and updates, even
            // if a create follows the delete, so it appears only among the deleted ids. Of the
            // remaining changes per entity only the last is kept, so a create followed by two
            // updates of id 12 yields one resource built from the second update's values.
            var createOrUpdateChangeByEntityTypeAndId = changes
                .Where(c => c.ChangeType == ChangeType.Create ||
                            c.ChangeType == ChangeType.Update)
                .Where(c =>
                    !deleteChangeByEntityTypeAndId.ContainsKey(c.EntityType) ||
                    !deleteChangeByEntityTypeAndId[c.EntityType].ContainsKey(c.EntityId))
                .GroupBy(c => c.EntityType)
                .ToDictionary(g => g.Key, g => g
                    .GroupBy(c => c.EntityId)
                    .ToDictionary(g1 => g1.Key, g1 => g1.Last()));

            // Each call fills one pair of result properties; properties for entity types missing
            // from the schema or from this batch are left unset.
            SetActivityState(timeline.Schema, EntityTypes.Activity, deleteChangeByEntityTypeAndId,
                createOrUpdateChangeByEntityTypeAndId,
                CreateActivity,
                r => activityUpdates.Activities = r,
                i => activityUpdates.DeletedActivityIds = i);

            SetActivityState(timeline.Schema, EntityTypes.Group, deleteChangeByEntityTypeAndId,
                createOrUpdateChangeByEntityTypeAndId,
                CreateGroup,
                r => activityUpdates.Groups = r,
                i => activityUpdates.DeletedGroupIds = i);

            SetActivityState(timeline.Schema, EntityTypes.GroupList, deleteChangeByEntityTypeAndId,
                createOrUpdateChangeByEntityTypeAndId,
                CreateGroupList,
                r => activityUpdates.GroupLists = r,
                i => activityUpdates.DeletedGroupListIds = i);

            SetActivityState(timeline.Schema, EntityTypes.Folder, deleteChangeByEntityTypeAndId,
                createOrUpdateChangeByEntityTypeAndId,
                CreateFolder,
                r => activityUpdates.Folders = r,
                i => activityUpdates.DeletedFolderIds = i);
        }

        /// <summary>
        /// setResources and deleteResources are called only with non-empty arrays, so an entity
        /// type with no changes leaves its result properties untouched rather than set to empty
        /// arrays.
        /// </summary>
        private void SetActivityState<T>(ChangeLogSchema schema, string entityTypeName,
            Dictionary<string, Dictionary<int, Change>> deleteChangeByEntityTypeAndName,
            Dictionary<string, Dictionary<int, Change>> createOrUpdateChangeByEntityTypeAndName,
            Func<string, int, EntityValues, T> createResource,
            Action<T[]> setResources, Action<string[]> deleteResources)
        {
            // A schema without this entity type contributes nothing.
            var entityType = schema.EntityTypes.GetValueOrDefault(entityTypeName);
            if (entityType == null)
            {
                return;
            }

            if (createOrUpdateChangeByEntityTypeAndName.ContainsKey(entityType.Name))
            {
                // Each resource is built from the change's NewValues, together with the schema
                // type name so the factory can choose schema-specific text data.
                var resources = createOrUpdateChangeByEntityTypeAndName[entityType.Name]
                    .Values.Select(c => createResource(schema.Type.Name, c.EntityId, c.NewValues)).ToArray();

                if (resources.Length > 0)
                {
                    setResources(resources);
                }
            }

            if (deleteChangeByEntityTypeAndName.ContainsKey(entityType.Name))
            {
                // Deleted ids are reported as strings to match the string ids on the created
                // resources.
                var deletedResourceIds = deleteChangeByEntityTypeAndName[entityType.Name].Keys
                    .Select(id => id.ToString()).ToArray();

                if (deletedResourceIds.Length > 0)
                {
                    deleteResources(deletedResourceIds);
                }
            }
        }

        /// <summary>
        /// Integer ids become strings, while an absent groupId or groupListId stays null rather
        /// than becoming an empty string.
        /// </summary>
        private ActivityResource CreateActivity(string timelineType, int entityId, EntityValues values)
        {
            var groupId = values.GetValueOrDefault<int?>("groupId");
            var groupListId = values.GetValueOrDefault<int?>("groupListId");
            // Start and end both come from one interval derived from the change values.
            var activityTimeInterval = values.GetActivityTimeInterval();

            // TextData is filled only for Tag timelines; other schemas get null.
            return new ActivityResource
            {
                ActivityId = entityId.ToString(),
                DisplayName = values.GetValue<string>("name"),
                GroupId = groupId == null ? null : groupId.ToString(),
                GroupListId = groupListId == null ? null : groupListId.ToString(),
                IsActive = values.GetValueOrDefault<bool?>("isActive"),
                StartTime = activityTimeInterval.Start,
                EndTime = activityTimeInterval.End,
                TextData = CreateActivityTextData(timelineType, values)
            };
        }

        /// <summary>
        /// skipColor falls back to false when absent, icons stay raw byte arrays, and text data
        /// depends on whether the timeline uses the application or document schema.
        /// </summary>
        private GroupResource CreateGroup(string schemaTypeName, int entityId, EntityValues values)
        {
            var folderId = values.GetValueOrDefault<int?>("folderId");

            return new GroupResource()
            {
                GroupId = entityId.ToString(),
                DisplayName = values.GetValue<string>("name"),
                Color = values.GetValueOrDefault<string>("color"),
                SkipColor =
                    values.GetValueOrDefault("skipColor", false),
                Icon16 = values.GetValueOrDefault<byte[]>("icon16"),
                Icon32 = values.GetValueOrDefault<byte[]>("icon32"),
                FolderId = folderId == null ? null : folderId.ToString(),
                DisplayKey = values.GetValueOrDefault<string>("key"),
                TextData = CreateGroupTextData(schemaTypeName, values)
            };
        }

        /// <summary>
        /// groupIds falls back to an empty array, and each element, whatever its stored type, is
        /// converted with ToString into a group id string.
        /// </summary>
        private GroupListResource CreateGroupList(string schemaTypeName, int entityId, EntityValues values)
        {
            return new GroupListResource
            {
                GroupListId = entityId.ToString(),
                DisplayKey = values.GetValue<string>("key"),
                Color = values.GetValueOrDefault<string>("color"),
                GroupIds = values
                    .GetValueOrDefault<IReadOnlyCollection<object>>("groupIds", new object[0])
                    .Select(x => x.ToString())
                    .ToArray(),
                TextData = CreateGroupTextData(schemaTypeName, values)
            };
        }

        /// <summary>
        /// Folders carry no text data, unlike groups and activities.
        /// </summary>
        private FolderResource CreateFolder(string timelineType, int entityId, EntityValues values)
        {
            return new FolderResource
            {
                FolderId = entityId.ToString(),
                DisplayName = values.GetValue<string>("name"),
                Color = values.GetValueOrDefault<string>("color"),
                DisplayKey = values.GetValueOrDefault<string>("key")
            };
        }

        /// <summary>
        /// Application schemas get file name, name, company, full path and description as XML;
        /// document schemas get the path as XML; every other schema, including ComputerUsage and
        /// Tag, gets null.
        /// </summary>
        private string CreateGroupTextData(string schemaTypeName, EntityValues values)
        {
            if (schemaTypeName == ChangeLogSchemas.Application.Type.Name)
            {
                var textData = new ApplicationGroupTextData
                {
                    FileName = values.GetValueOrDefault<string>("fileName"),
                    Name = values.GetValueOrDefault<string>("name"),
                    Company = values.GetValueOrDefault<string>("company"),
                    FullPath = values.GetValueOrDefault<string>("fullPath"),
                    Description = values.GetValueOrDefault<string>("description")
                };

                return _applicationGroupTextDataSerializer.Serialize(textData);
            }

            if (schemaTypeName == ChangeLogSchemas.Document.Type.Name)
            {
                var textData = new DocumentGroupTextData
                {
                    Path = values.GetValueOrDefault<string>("path")
                };

                return _documentGroupTextDataSerializer.Serialize(textData);
            }

            return null;
        }

        /// <summary>
        /// Only Tag timelines carry activity text data, holding notes and labels; every other
        /// schema gets null.
        /// </summary>
        private string CreateActivityTextData(string timelineType, EntityValues values)
        {
            if (timelineType == ChangeLogSchemas.Tag.Type.Name)
            {
                var textData = new TagActivityTextData
                {
                    Notes = values.GetValueOrDefault<string>("notes"),
                    Labels = values.GetValueOrDefault<string[]>("labels")
                };

                return _tagActivityTextDataSerializer.Serialize(textData);
            }

            return null;
        }
    }
}
