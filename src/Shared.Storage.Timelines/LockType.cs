/*
 * Lock modes recorded on TimelineLock; only Exclusive is defined.
 */
namespace Shared.Storage.Timelines
{
    public enum LockType
    {
        Exclusive
    }
}
