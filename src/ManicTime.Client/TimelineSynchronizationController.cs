/*
 * Runs timeline synchronization in the background on a one-shot timer. StartAsync arms it for five
 * seconds, and each tick synchronizes, one after another, every cached timeline that a configured
 * server timeline includes. Each pass re-arms the timer when it ends, so the next pass starts five
 * seconds after the last one finished. Progress is published as Started, Completed or ErrorOccured
 * events through a subject that Observe exposes on the thread pool. StopAsync stops the timer and
 * cancels the shared token under the same lock the pass takes to re-arm it, then waits until no
 * timeline is still being synchronized.
 */
namespace ManicTime.Client
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;

    using Oblatix.ManicTime.Shared;
    using Oblatix.ManicTime.Shared.AsyncHelpers;
    using Oblatix.ManicTime.Shared.Logging;

    using Shared.Storage.Timelines.Caching;

    using Synchronization;

    using Timer = System.Timers.Timer;
    using AsyncLock = Oblatix.ManicTime.Shared.AsyncHelpers.AsyncLock;

    public partial class TimelineSynchronizationController
    {
        private readonly GlobalAppSettings _appSettings;

        private readonly AsyncLock _lock = new AsyncLock();

        /// <summary>
        /// Keys of timelines currently being synchronized; TryAdd guards against a second
        /// concurrent run of the same timeline, and StopAsync waits for this to empty.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _updatingTimelines = new ConcurrentDictionary<string, bool>();

        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Status events are pushed here; subscribers reach them through Observe.
        /// </summary>
        private readonly Subject<TimelineSynchronizationStatusChanged> _statusChangedSubject = new Subject<TimelineSynchronizationStatusChanged>();

        private readonly ITimelineCache _timelineCache;

        private readonly TimelineSynchronizationService _timelineSynchronizationService;

        private readonly Func<ILocalTimelineSynchronizationDatabase> _createLocalTimelineDatabase;

        private readonly Func<IRemoteTimelineSynchronizationDatabase> _createRemoteTimelineDatabase;

        private readonly Timer _updateTimer;

        public TimelineSynchronizationController(GlobalAppSettings appSettings, ITimelineCache timelineCache, TimelineSynchronizationService timelineSynchronizationService, Func<ILocalTimelineSynchronizationDatabase> createLocalTimelineDatabase, Func<IRemoteTimelineSynchronizationDatabase> createRemoteTimelineDatabase)
        {
            this._appSettings = appSettings;
            this._timelineCache = timelineCache;
            this._timelineSynchronizationService = timelineSynchronizationService;
            this._createLocalTimelineDatabase = createLocalTimelineDatabase;
            this._createRemoteTimelineDatabase = createRemoteTimelineDatabase;

            // AutoReset is off, so each Elapsed fires once; SynchronizeAsync re-arms the timer in
            // its finally block, which keeps passes from stacking up when one outlasts the
            // interval.
            this._updateTimer = new Timer() { AutoReset = false };
            // The returned task is discarded, so the handler returns at once and the pass
            // continues on its own.
            this._updateTimer.Elapsed += (_, __) => { this.SynchronizeAsync(); };
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The first pass runs five seconds after start, and every re-arm by SynchronizeAsync
            // reuses this interval.
            this._updateTimer.Interval = TimeSpan.FromSeconds(5).TotalMilliseconds;
            this._updateTimer.Start();
            return Task.FromResult(true);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // Holding the lock keeps a finishing pass from re-arming the timer between Stop and
            // Cancel; once the token is cancelled, that pass's finally block sees it and leaves
            // the timer stopped.
            using (await this._lock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                this._updateTimer.Stop();
                this._cancellationTokenSource.Cancel();
            }

            // Cancellation only asks running work to stop, so this polls every 100 ms until each
            // in-flight timeline has removed its key.
            while (this._updatingTimelines.Count > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);
            }
        }

        public IObservable<TimelineSynchronizationStatusChanged> Observe()
        {
            // ObserveOn moves notifications to the default scheduler, so slow subscribers do not
            // hold up the pass that raised them.
            return this._statusChangedSubject.ObserveOn(Scheduler.Default);
        }

        private async Task SynchronizeAsync()
        {
            // Captured once, so the whole pass and the final restart check share the token that
            // StopAsync cancels.
            var cancellationToken = this._cancellationTokenSource.Token;
            try
            {
                // A null server list becomes empty; then no timeline matches, and the pass only
                // re-arms the timer.
                var serverTimelines = this._appSettings.Settings.Data.ServerTimelines ?? new SettingsServerTimeline[0];
                foreach (var timeline in await this._timelineCache.GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The first server timeline that includes this cached timeline supplies the
                    // URL; timelines with no match, or already in progress, are skipped.
                    var serverTimeline = serverTimelines.FirstOrDefault(timeline.IsIncludedByServerTimeline);
                    if (serverTimeline != null && this._updatingTimelines.TryAdd(timeline.TimelineKey, true))
                    {
                        try
                        {
                            await this.SynchronizeTimelineAsync(timeline, serverTimeline, cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            // Removed in finally, so a failure still frees the key and lets
                            // StopAsync's wait finish.
                            this._updatingTimelines.TryRemove(timeline.TimelineKey, out _);
                        }
                    }
                }
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                // Cancellation exceptions are filtered out as the normal result of StopAsync;
                // other failures, such as reading the timeline cache, end this pass but not the
                // schedule.
                ApplicationLog.WriteError(exception);
            }
            finally
            {
                using (await this._lock.LockAsync().ConfigureAwait(false))
                {
                    // Checked under the lock, so a stop that has already cancelled cannot be
                    // undone by this restart.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        this._updateTimer.Start();
                    }
                }
            }
        }

        private async Task SynchronizeTimelineAsync(Shared.Storage.Timelines.Timeline timeline, SettingsServerTimeline serverTimeline, CancellationToken cancellationToken)
        {
            // Each attempt announces Started first, then Completed or ErrorOccured; if
            // cancellation interrupts it, the exception propagates and no closing event is sent.
            this._statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(timeline, TimelineStatusChangeType.Started, null));
            try
            {
                // The factories supply fresh database instances for each timeline, bound to its
                // key; the remote one is also bound to the server URL.
                var localDatabase = this._createLocalTimelineDatabase();
                localDatabase.Initialize(timeline.TimelineKey);
                var remoteDatabase = this._createRemoteTimelineDatabase();
                remoteDatabase.Initialize(timeline.TimelineKey, serverTimeline.ServerUrl, null);

                await this._timelineSynchronizationService.SynchronizeAsync(localDatabase, remoteDatabase, cancellationToken).ConfigureAwait(false);
                this._statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(timeline, TimelineStatusChangeType.Completed, null));
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                ApplicationLog.WriteError(exception);
                // The error is reported and swallowed, so one failing timeline does not stop the
                // rest of the pass.
                this._statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(timeline, TimelineStatusChangeType.ErrorOccured, exception));
            }
        }
    }
}
