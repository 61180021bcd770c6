/*
 * Empty marker log entry recording that a flush finished.
 */
namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class FlushEnded
    {
        public FlushEnded()
        {
        }
    }
}
