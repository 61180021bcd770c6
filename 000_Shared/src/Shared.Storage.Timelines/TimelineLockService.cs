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

        public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var updateLock = _updateLocks.GetOrAdd(timelineKey, k => new SemaphoreSlim(1, 1));
            if (!await updateLock.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"Timeline {timelineKey} is locked for update.");
            }
            return Disposable.Create(() => updateLock.Release());
        }
    }
}
