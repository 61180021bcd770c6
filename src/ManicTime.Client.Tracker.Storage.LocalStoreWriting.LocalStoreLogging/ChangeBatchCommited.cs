/*
 * Snapshot of one timeline's committed change batch, copied from a
 * LocalStoreChangeGeneratorTimelineState into settable properties; the state's entity-key map is
 * not copied.
 */
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class ChangeBatchCommited
    {
        public ChangeBatchCommited(LocalStoreChangeGeneratorTimelineState state)
        {
            TimelineKey = state.TimelineKey;
            LastChangeIdBeforeUpdate = state.LastChangeIdBeforeUpdate;
            LastChangeIdAfterUpdate = state.LastChangeIdAfterUpdate;
            LastEntityIdAfterUpdate = state.LastEntityIdAfterUpdate;
            // Holds the same array instance as the state, not a copy.
            Changes = state.Changes;
        }

        public string TimelineKey { get; set; }
        public RandomSequence LastChangeIdBeforeUpdate { get; set; }
        public RandomSequence LastChangeIdAfterUpdate { get; set; }
        public int LastEntityIdAfterUpdate { get; set; }
        public Change[] Changes { get; set; }
    }
}
