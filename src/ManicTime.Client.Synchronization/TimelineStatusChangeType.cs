/*
 * Kinds of timeline status change: started, completed, or error occurred.
 */
namespace ManicTime.Client.Synchronization
{
    public enum TimelineStatusChangeType
    {
        Started,
        Completed,
        ErrorOccured
    }
}
