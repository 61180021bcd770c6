/*
 * Wraps an acquired lock and records the requested mode; disposing releases the lock, and the mode
 * does not alter locking.
 */
using System;

namespace Shared.Storage.Timelines
{
    public class TimelineLock : IDisposable
    {
        private readonly IDisposable _lock;

        public TimelineLock(IDisposable @lock, LockType accessMode)
        {
            _lock = @lock;
            AccessMode = accessMode;
        }

        public LockType AccessMode { get; set; }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }
}
