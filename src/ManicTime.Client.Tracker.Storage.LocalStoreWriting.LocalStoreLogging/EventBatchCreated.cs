/*
 * Log entry for a batch of events. Each event is wrapped in an EventBatchEvent tagged with its
 * runtime type's short name, materialized once by ToArray.
 */
using System.Collections.Generic;
using System.Linq;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class EventBatchCreated
    {
        public EventBatchCreated(IEnumerable<object> events)
        {
            Events = events.Select(e => new EventBatchEvent
            {
                EventType = e.GetType().Name,
                Event = e
            })
            .ToArray();
        }

        public EventBatchEvent[] Events { get; set; }
    }
}
