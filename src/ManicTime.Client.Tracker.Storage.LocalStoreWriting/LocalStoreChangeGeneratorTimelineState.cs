/*
 * Immutable result of processing one timeline's update. It keeps the produced changes and the key
 * recorded per entity id, and derives the last change id and last entity id that follow the batch.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreChangeGeneratorTimelineState
    {
        public LocalStoreChangeGeneratorTimelineState(string timelineKey, RandomSequence lastChangeIdBeforeUpdate,
            int lastEntityIdBeforeUpdate, Change[] changes,
            IEnumerable<KeyValuePair<int, object>> entityKeyByEntityId)
        {
            TimelineKey = timelineKey;
            LastChangeIdBeforeUpdate = lastChangeIdBeforeUpdate;
            // changes must be non-empty, because Last and Max throw on an empty sequence.
            LastChangeIdAfterUpdate = changes.Last().ChangeId;
            // Keeps the larger of the old high-water mark and the batch's highest entity id.
            // Before 10 with ids 4 and 11 gives 11; with only id 3 it gives 10.
            LastEntityIdAfterUpdate = System.Math.Max(lastEntityIdBeforeUpdate,
                changes.Max(c => c.EntityId));
            Changes = changes;
            EntityKeyByEntityId = entityKeyByEntityId.ToReadOnlyDictionary();
        }

        public string TimelineKey { get; private set; }

        public RandomSequence LastChangeIdBeforeUpdate { get; private set; }
        public RandomSequence LastChangeIdAfterUpdate { get; private set; }

        public int LastEntityIdAfterUpdate { get; private set; }
        public Change[] Changes { get; private set; }

        public ReadOnlyDictionary<int, object> EntityKeyByEntityId { get; private set; }
    }
}
