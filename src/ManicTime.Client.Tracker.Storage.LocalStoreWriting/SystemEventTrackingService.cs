/*
 * Runs the local store writer as a service: on start it subscribes the writer to tracked events
 * and, when storage is enabled, starts a one-shot timer whose handler flushes and then rearms it.
 * A shared async lock serializes timer flushes with stopping, and the stopped flag set under that
 * lock keeps a late tick from flushing after the writer has stopped. Both settings are read once,
 * in the constructor.
 */
using System;
using System.Timers;

using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Services;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class SystemEventTrackingService: IService
    {
        private readonly LocalStoreTimelineWriter _localStoreTimelineWriter;
        private readonly Timer _flushTimer;
        private readonly bool _storageEnabled;
        private readonly AsyncLock _lock = new AsyncLock();
        private bool _isStopped;

        public SystemEventTrackingService(
            LocalStoreTimelineWriter localStoreTimelineWriter,
            GlobalAppSettings appSettings)
        {
            _localStoreTimelineWriter = localStoreTimelineWriter;
            var appSettingsSnapshot = appSettings.GetSnapshot();
            _storageEnabled =
                appSettingsSnapshot.Get<bool?>("tracking.localStore.enabled") ?? true;
            var flushIntervalSeconds =
                appSettingsSnapshot.Get<int?>("tracking.localStore.flushInterval") ?? 60;
            // A zero or negative interval leaves the timer null, and StartAsync then never starts
            // the writer, so no events are tracked.
            if (flushIntervalSeconds > 0)
            {
                var flushIntervalTimeSpan = TimeSpan.FromSeconds(flushIntervalSeconds);
                // With AutoReset off the timer fires once; the handler restarts it in its finally
                // block, so flushes never overlap and each interval counts from the end of the
                // previous flush (default 60 s gives 60000 ms).
                _flushTimer = new Timer(flushIntervalTimeSpan.TotalMilliseconds) { AutoReset = false };
                _flushTimer.Elapsed += FlushTimer_Elapsed;
            }
        }

        public Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_flushTimer != null)
            {
                _localStoreTimelineWriter.Start(_storageEnabled);
                if (_storageEnabled)
                {
                    _flushTimer.Start();
                    ApplicationLog.WriteInfo("Local store enabled.");
                }
                else
                {
                    ApplicationLog.WriteInfo("Local store disabled.");
                }
            }

            return Task.FromResult(ServiceStartResult.Success);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_flushTimer != null)
            {
                // Detaching and disposing before taking the lock stops new ticks; a tick already
                // waiting on the lock finds _isStopped set and returns without flushing.
                _flushTimer.Elapsed -= FlushTimer_Elapsed;
                _flushTimer.Dispose();
            }
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                if (_storageEnabled)
                {
                    await _localStoreTimelineWriter.StopAsync(cancellationToken).ConfigureAwait(false);
                }
                _isStopped = true;
            }
        }

        /// <summary>
        /// As an async void timer handler, any exception must be caught and logged here, because
        /// nothing awaits this method.
        /// </summary>
        private async void FlushTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                using (await _lock.LockAsync().ConfigureAwait(false))
                {
                    if (_isStopped)
                    {
                        return;
                    }

                    try
                    {
                        await _localStoreTimelineWriter.FlushAsync(CancellationToken.None);
                    }
                    finally
                    {
                        _flushTimer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
