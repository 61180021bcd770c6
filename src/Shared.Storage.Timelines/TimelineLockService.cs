/*
 * Provides in-process, per-timeline mutual exclusion with one SemaphoreSlim of count one per key.
 * Update locks and access locks live in separate dictionaries, so holding one kind never blocks
 * the other. Every lock is exclusive whatever LockType is passed, and the returned disposable
 * releases the semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Timelines
{
    public class TimelineLockService
    {
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _updateLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _accessLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
        private readonly ITimelineService _timelineService;

        public TimelineLockService(ITimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return LockAsync(_updateLocks, timelineKey, timeout, cancellationToken);
        }

        public async Task<TimelineLock> LockTimelineAsync(string timelineKey, LockType lockType, TimeSpan timeout, CancellationToken cancellationToken)
        {
            return new TimelineLock(await LockAsync(_accessLocks, timelineKey, timeout, cancellationToken).ConfigureAwait(false), lockType);
        }

        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var locks = new List<IDisposable>();
            try
            {
                // Locks are taken in ordinal key order, so two callers with overlapping key sets
                // cannot each hold a lock the other waits for.
                foreach (var timelineKey in timelineKeys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    locks.Add(await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false));
                }
                // Timelines are read after all locks are held and follow the caller's key order,
                // not the sorted order.
                var timelines = await Task.WhenAll(timelineKeys.Select(k => _timelineService.GetTimelineAsync(k, cancellationToken))).ConfigureAwait(false);
                return new MultiTimelineLock(locks.ToArray(), timelines);
            }
            catch
            {
                // If any lock times out or any read fails, the locks already acquired are released
                // before rethrowing.
                locks.ForEach(l => l.Dispose());
                throw;
            }
        }

        private static async Task<IDisposable> LockAsync(ConcurrentDictionary<string, SemaphoreSlim> locks, string timelineKey,
            TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Semaphores are never removed, so each key ever locked keeps one for the life of the
            // service.
            var timelineLock = locks.GetOrAdd(timelineKey, k => new SemaphoreSlim(1, 1));
            // WaitAsync returns false on timeout, which becomes TimeoutException; cancellation
            // throws instead.
            if (!await timelineLock.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"Timeline {timelineKey} is locked.");
            }
            return Disposable.Create(() => timelineLock.Release());
        }
    }
}
