/*
 * Builds change-log Change records for folders, groups and activities, each from a RandomSequence
 * change id, an entity type, an entity id and a set of named values. The activity methods first
 * build an ActivityTimeInterval and throw InvalidOperationException when CreateValidOrNull returns
 * null. CreateTimelineChanges lazily yields the default folders or groups for a schema name,
 * chaining change ids so that each one is the Next of the one before. The factory holds no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;
using Newtonsoft.Json.Linq;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreChangeFactory
    {
        public LocalStoreChangeFactory()
        {
        }

        #region Public Methods

        public Change CreateFolderChange(RandomSequence changeId, int folderId, string name, string color, string key)
        {
            // A folder becomes an EntityTypes.Folder change whose values are its name, color and
            // key.
            return Change.CreateNew(changeId, EntityTypes.Folder, folderId, EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("color", color),
                new KeyValuePair<string, object>("key", key)));
        }

        public Change CreateComputerUsageGroupChange(RandomSequence changeId, int groupId, string name, string color,
            bool? skipColor, byte[] icon16, byte[] icon32,
            int? folderId, string key)
        {
            // Computer usage groups carry the shared group fields: name, color, the nullable
            // skipColor, two icon sizes, an optional folderId and a key.
            return Change.CreateNew(changeId, EntityTypes.Group, groupId, EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("color", color),
                new KeyValuePair<string, object>("skipColor", skipColor),
                new KeyValuePair<string, object>("icon16", icon16),
                new KeyValuePair<string, object>("icon32", icon32),
                new KeyValuePair<string, object>("folderId", folderId),
                new KeyValuePair<string, object>("key", key)));
        }

        public Change CreateDocumentGroupChange(RandomSequence changeId, int groupId, string name, string color,
            bool? skipColor, byte[] icon16, byte[] icon32,
            int? folderId, string key, string groupType, string path)
        {
            // Stored under EntityTypes.Group like other groups, with groupType and path added to
            // the shared group fields.
            return Change.CreateNew(changeId, EntityTypes.Group, groupId, EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("color", color),
                new KeyValuePair<string, object>("skipColor", skipColor),
                new KeyValuePair<string, object>("icon16", icon16),
                new KeyValuePair<string, object>("icon32", icon32),
                new KeyValuePair<string, object>("folderId", folderId),
                new KeyValuePair<string, object>("key", key),
                new KeyValuePair<string, object>("groupType", groupType),
                new KeyValuePair<string, object>("path", path)));
        }

        public Change CreateApplicationGroupChange(ChangeLogSchema schema, RandomSequence changeId, int groupId, string name, string color,
            bool? skipColor, byte[] icon16, byte[] icon32,
            int? folderId, string key, string fileName, string company, string fullPath, string description)
        {
            // Stored under EntityTypes.Group, with fileName, company, fullPath and description
            // added to the shared group fields.
            return Change.CreateNew(changeId, EntityTypes.Group, groupId, EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("color", color),
                new KeyValuePair<string, object>("skipColor", skipColor),
                new KeyValuePair<string, object>("icon16", icon16),
                new KeyValuePair<string, object>("icon32", icon32),
                new KeyValuePair<string, object>("folderId", folderId),
                new KeyValuePair<string, object>("key", key),
                new KeyValuePair<string, object>("fileName", fileName),
                new KeyValuePair<string, object>("company", company),
                new KeyValuePair<string, object>("fullPath", fullPath),
                new KeyValuePair<string, object>("description", description)));
        }

        public Change CreateActivityChange(ChangeLogSchema schema, RandomSequence changeId, int activityId, int? relatedActivityId,
            string name, int groupId, bool isActive, DateTimeOffset startTime, DateTimeOffset endTime)
        {
            // The interval is checked before any values are built, so an invalid start and end
            // pair never produces a change.
            var timeInterval = ActivityTimeInterval.CreateValidOrNull(startTime, endTime);
            if (timeInterval == null)
                throw new InvalidOperationException(string.Format("Invalid time interval: {0} - {1}", startTime, endTime));

            // The time interval is added through CreateFieldValue, which supplies its own key and
            // value next to the named fields.
            return Change.CreateNew(changeId, EntityTypes.Activity, activityId, EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("relatedActivityId", relatedActivityId),
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("groupId", groupId),
                new KeyValuePair<string, object>("isActive", isActive),
                timeInterval.CreateFieldValue()));
        }

        public ActivityGroupChange CreateActivityTimeChange(RandomSequence changeId, DateTimeOffset? startTime, string timelineType,
            ActivityChange oldChange, DateTimeOffset? endTime)
        {
            // The previous change's new values supply any time that is not passed, so passing only
            // endTime keeps the old start and moves just the end.
            var oldTimeInterval = oldChange.NewValues.GetActivityTimeInterval();
            var timeInterval = ActivityTimeInterval.CreateValidOrNull(startTime ?? oldTimeInterval.Start, endTime ?? oldTimeInterval.End);
            if (timeInterval == null)
                throw new InvalidOperationException(string.Format("Invalid time interval: {0} - {1}", startTime, endTime));

            // Deep cloning the JObject lets the interval be overwritten without altering
            // oldChange.NewValues, which is still passed on as the previous values.
            var newValues = new EntityValues((JObject)oldChange.NewValues.Values.DeepClone());
            // Reusing the key from CreateFieldValue makes the new interval replace the existing
            // interval field rather than add a second one.
            newValues.Values[timeInterval.CreateFieldValue().Key] = JToken.FromObject(timeInterval);
            // The entity id comes from the old change, and the change takes its old values first
            // and its new values second.
            return new ActivityGroupChange(changeId, oldChange.EntityId, oldChange.NewValues, newValues);
        }

        /// <summary>
        /// Because this is an iterator, no code runs until the result is enumerated, so even the
        /// exception for an unknown schema is thrown on the first MoveNext.
        /// </summary>
        public IEnumerable<Change> CreateTimelineChanges(string schemaName)
        {
            // A fresh sequence on each call, so the ids of one call's changes are not tied to any
            // other call's.
            RandomSequence changeId = RandomSequence.CreateNew();

            // The Application schema is recognised but yields no default entities.
            if (schemaName == ChangeLogSchemas.Application.Type.Name)
            {
            }
            else if (schemaName == ChangeLogSchemas.Document.Type.Name)
            {
                {
                    // The next id is taken before the yield and stored back afterwards, so the
                    // following block chains from this one.
                    var nextChangeId = changeId.Next();
                    // The Document schema gets two folders with the fixed ids 2 and 3.
                    yield return CreateFolderChange(nextChangeId, 2, "Web sites", ColorHelper.ToRgbString(-9456156), "ManicTime/WebSites");
                    changeId = nextChangeId;
                }
                {
                    var nextChangeId = changeId.Next();
                    yield return CreateFolderChange(nextChangeId, 3, "Files", ColorHelper.ToRgbString(-8431530), "ManicTime/Files");
                    changeId = nextChangeId;
                }
            }
            else if (schemaName == ChangeLogSchemas.ComputerUsage.Type.Name)
            {
                {
                    var nextChangeId = changeId.Next();
                    // The ComputerUsage schema gets four groups with the fixed ids 2 through 5,
                    // passing null for skipColor, both icons and folderId.
                    yield return CreateComputerUsageGroupChange(nextChangeId, 2, "Active", ColorHelper.ToRgbString(-10704348),
                        null, null, null, null, "ManicTime/Active");
                    changeId = nextChangeId;
                }

                {
                    var nextChangeId = changeId.Next();
                    yield return CreateComputerUsageGroupChange(nextChangeId, 3, "Away", ColorHelper.ToRgbString(-649984),
                        null, null, null, null, "ManicTime/Away");
                    changeId = nextChangeId;
                }

                {
                    var nextChangeId = changeId.Next();
                    yield return CreateComputerUsageGroupChange(nextChangeId, 4, "Session lock", ColorHelper.ToRgbString(-649984),
                        null, null, null, null, "ManicTime/SessionLocked");
                    changeId = nextChangeId;
                }

                // This is the last entity, so its id is taken directly and not stored back.
                yield return CreateComputerUsageGroupChange(changeId.Next(), 5, "Power off", ColorHelper.ToRgbString(-649984),
                    null, null, null, null, "ManicTime/PowerOff");
            }
            else
                throw new ArgumentException("Invalid schema name: " + schemaName);
        }

        #endregion Public Methods
    }
}
