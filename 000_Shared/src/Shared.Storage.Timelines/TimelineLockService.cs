using System;
using System.Collections.Concurrent;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public class TimelineLockService
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _updateLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _accessLocks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return LockAsync(_updateLocks, timelineKey, timeout, cancellationToken);
        }

        public async Task<TimelineLock> LockTimelineAsync(string timelineKey, LockType lockType, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return new TimelineLock(await LockAsync(_accessLocks, timelineKey, timeout, cancellationToken).ConfigureAwait(false), lockType);
        }

        private static async Task<IDisposable> LockAsync(ConcurrentDictionary<string, SemaphoreSlim> locks, string timelineKey,
            TimeSpan timeout, CancellationToken cancellationToken)
        {
            var timelineLock = locks.GetOrAdd(timelineKey, k => new SemaphoreSlim(1, 1));
            if (!await timelineLock.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"Timeline {timelineKey} is locked.");
            }
            return Disposable.Create(() => timelineLock.Release());
        }
    }
}
