/*
 * Immutable result wrapping group changes, each carrying its string key as EntityKey.
 */
namespace Shared.Storage.Timelines
{
    public class TimelineGroupChanges
    {
        public TimelineGroupChanges(EntityChange[] entityKeyAndChangePairs)
        {
            EntityKeyAndChangePairs = entityKeyAndChangePairs;
        }

        public EntityChange[] EntityKeyAndChangePairs { get; }
    }
}
