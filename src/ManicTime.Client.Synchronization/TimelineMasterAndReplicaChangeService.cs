/*
 * Runs the master/replica check every minute and again on each global settings update. Every
 * trigger calls the changer from a fire-and-forget method that counts checks in flight. This lets
 * StopAsync halt both triggers, cancel the shared token and then wait for the count to reach zero.
 */
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Services;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.Synchronization {
    public class TimelineMasterAndReplicaChangeService : IService {
        readonly GlobalAppSettings _appSettings;
        readonly TimelineMasterAndReplicaChanger _changer;

        readonly Timer _checkTimer;
        IDisposable _settingsSubscription;
        int _checkCount;
        readonly CancellationTokenSource _cancellationTokenSource = new();

        public TimelineMasterAndReplicaChangeService(GlobalAppSettings appSettings, TimelineMasterAndReplicaChanger changer) {
            _appSettings = appSettings;
            _changer = changer;

            // System.Timers.Timer repeats by default, so Elapsed fires every 60000 ms on a pool
            // thread until Stop is called; timer and settings checks can run at the same time.
            _checkTimer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _checkTimer.Elapsed += (_, _) => CheckTimelines();
        }

        public Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken) {
            _settingsSubscription = _appSettings.ObserveUpdates()
                .ObserveOn(Scheduler.Default)
                .Subscribe(_ => CheckTimelines());

            _checkTimer.Start();
            return Task.FromResult(ServiceStartResult.Success);
        }

        public async Task StopAsync(CancellationToken cancellationToken) {
            _checkTimer.Stop();
            _settingsSubscription?.Dispose();
            _cancellationTokenSource.Cancel();

            // Polls every 100 ms. If the stop token is cancelled, Task.Delay throws and the wait
            // ends even while a check is still counted.
            while (_checkCount > 0)
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }

        // ReSharper disable once AsyncVoidMethod
        async void CheckTimelines() {
            // The count goes up before the first await, so StopAsync sees the check at once; the
            // finally block balances it on every exit.
            Interlocked.Increment(ref _checkCount);
            // Cancellation comes from StopAsync and is ignored. Other errors are logged, because
            // an exception escaping an async void method would bring down the process.
            try {
                await _changer.CheckTimelinesAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) {
            } catch (Exception e) {
                ApplicationLog.WriteError(e);
            } finally {
                Interlocked.Decrement(ref _checkCount);
            }
        }
    }
}
