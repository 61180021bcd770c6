/*
 * Choices for resolving a synchronization conflict: republish or merge.
 */
namespace ManicTime.Client
{
    public enum SynchronizationConflictAction
    {
        Republish,
        Merge,
    }
}
