/*
 * Empty marker log entry recording that a flush began.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class FlushStarted
    {
        public FlushStarted()
        {
        }
    }
}
