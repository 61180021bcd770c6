/*
 * Copies every field of a Change into a new instance and attaches an untyped key; activities use a
 * Guid, groups a string.
 */
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    public class EntityChange : Change
    {
        public EntityChange(Change change, object entityKey)
            : base(change.ChangeId, change.ChangeType, change.EntityType, change.EntityId, change.OldValues, change.NewValues, change.Time)
        {
            EntityKey = entityKey;
        }

        public object EntityKey { get; }
    }
}
