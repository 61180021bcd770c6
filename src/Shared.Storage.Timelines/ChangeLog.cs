/*
 * Mutable record of one change log; a null CommitedRange makes Timeline report no last change id.
 */
using ManicTime.Storage;

namespace Shared.Storage.Timelines
{
    public class ChangeLog
    {
        public string Key { get; set; }

        public ChangeIdRange CommitedRange { get; set; }

        public int EntityId { get; set; }

        public RandomSequence LastGarbageCollectedChangeId { get; set; }

        public long Timestamp { get; set; }
    }
}
