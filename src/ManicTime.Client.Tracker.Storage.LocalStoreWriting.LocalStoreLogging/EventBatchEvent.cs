/*
 * Pairs one event object with its type name inside an EventBatchCreated entry.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class EventBatchEvent
    {
        public EventBatchEvent()
        {
        }

        public string EventType { get; set; }

        public object Event { get; set; }
    }
}
