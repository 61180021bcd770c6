/*
 * An immutable record of one change to an entity: its change id, kind, entity type and id, values
 * before and after, and time. Json.NET rebuilds it through the constructor, matching parameter
 * names to property names. CreateNew makes a Create change with no old values, stamped with the
 * current UTC time.
 */
using System;
using ManicTime.Storage;
using Newtonsoft.Json;

namespace Shared.Storage.Timelines.ChangeLogs
{
    public class Change
    {
        [JsonConstructor]
        public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId,
            EntityValues oldValues, EntityValues newValues, DateTime time)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            OldValues = oldValues;
            NewValues = newValues;
            Time = time;
        }

        public RandomSequence ChangeId { get; }

        public ChangeType ChangeType { get; }

        public string EntityType { get; }

        public int EntityId { get; }

        public EntityValues OldValues { get; }

        public EntityValues NewValues { get; }

        public DateTime Time { get; }

        public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues newValues)
        {
            return new Change(changeId, ChangeType.Create, entityType, entityId, null, newValues, DateTime.UtcNow);
        }

        public override string ToString()
        {
            return $"{ChangeType} {EntityType} {EntityId} ({ChangeId})";
        }
    }
}
