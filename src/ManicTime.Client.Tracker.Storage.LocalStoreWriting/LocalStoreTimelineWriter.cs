using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Exceptions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.Extensions;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging.LocalStoreLoggers;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// This class writes entire timeline to local store. 
    /// There is only one instance of this class running at any moment.
    /// It is possible that this class is accessed from several threads at the same time,
    /// because of external timers from other classes.
    /// This class is stateful, but it loads state from database on every Flush()
    /// so we are able to update the database only on Flush(), but still to receive events 
    /// whenever changed happens.
    /// </summary>
    public class LocalStoreTimelineWriter
    {
        private readonly IEventTracker _eventTracker;
        private readonly ITimelineService _timelineService;
        private readonly AggregateTimelineCommandGenerator _commandGenerator;
        private readonly LocalStoreChangeGenerator _changeGenerator;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly AsyncLock _flushLock = new AsyncLock();
        /// <summary>
        /// Events stay in this queue until the batch built from them has been committed or produced
        /// no commands.
        /// </summary>
        private readonly ConcurrentQueue<object> _unprocessedEvents = new ConcurrentQueue<object>();
        private readonly IDeviceInfoReader _deviceInfoReader;
        /// <summary>
        /// Left null when logging is disabled, which is why every use is null-conditional.
        /// </summary>
        private LocalStoreLog _localStoreLog;
        private IDisposable _eventTrackerSubscription;
        /// <summary>
        /// Kept across retries and flushes until every timeline in it is committed, so a failed
        /// flush resumes with the same commands.
        /// </summary>
        private LocalStoreBatch _uncommitedBatch;

        public LocalStoreTimelineWriter(
            IEventTracker eventTracker,
            ITimelineService timelineService,
            AggregateTimelineCommandGenerator commandGenerator,
            LocalStoreChangeGenerator changeGenerator,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IDeviceInfoReader deviceInfoReader)
        {
            _eventTracker = eventTracker;
            _timelineService = timelineService;
            _commandGenerator = commandGenerator;
            _changeGenerator = changeGenerator;
            _appSettingsSnapshot = appSettingsSnapshot;
            _deviceInfoReader = deviceInfoReader;
        }

        public void Start(bool enableStore)
        {
            // Calling Start again while subscribed does nothing.
            if (_eventTrackerSubscription != null)
            {
                return;
            }

            // A maxLogSize of zero or less disables the local store log.
            var maxLogSize = _appSettingsSnapshot.Get<int>("tracking.localStore.maxLogSize");
            if (maxLogSize > 0)
            {
                _localStoreLog = new LocalStoreLog(
                    Path.Combine(_appSettingsSnapshot.LogsDir(), "ManicTimeLocalStore.log"),
                    maxLogSize,
                    1);
                _localStoreLog.AddStartAsync();
            }

            // With the store disabled, the tracker still runs, but its events are discarded rather
            // than queued.
            _eventTrackerSubscription = enableStore
                ? _eventTracker.Observe().Subscribe(_unprocessedEvents.Enqueue)
                : _eventTracker.Observe().Subscribe();
            _eventTracker.Start();
        }

        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            // prevent races between flush from outside and flush after stop
            using (await _flushLock.LockAsync().ConfigureAwait(false))
            {
                await ExecuteTimelineServiceAsync(
                        async ct =>
                        {
                            _localStoreLog?.AddAsync(LogEntryType.Debug, new FlushStarted());
                            //only on first try we remove all unprocessed events, 
                            //so race condition with event tracker doesn't happen.
                            LocalStoreBatch batch;
                            if (_uncommitedBatch != null)
                            {
                                //uncommited batch from last try
                                batch = _uncommitedBatch;
                            }
                            else
                            {
                                //no uncommited batch
                                var unprocessedEvents = _unprocessedEvents.ToArray();

                                //In local store currently we are checking only equality of timestamp
                                //between local machine time and last observed time in last command
                                //so we do not need to have exact processing time of events
                                var lastObservedTime = unprocessedEvents.LastOrDefault().GetObservedTime()
                                    ?? DeviceTimeObserver.Instance.LastObservedTime
                                    ?? DateTimeOffset.Now;

                                var generatorSettings = new TimelineCommandGeneratorSettings(
                                    lastObservedTime, ce => _localStoreLog?.AddAsync(LogEntryType.Info, ce));
                                foreach (var e in unprocessedEvents)
                                {
                                    _commandGenerator.ProcessEvent(e, generatorSettings);
                                }

                                var commandBatches = _commandGenerator.FlushCommands(generatorSettings);
                                commandBatches.Each(
                                    kv =>
                                    {
                                        _localStoreLog?.AddAsync(
                                            LogEntryType.Debug,
                                            new CommandBatchCreated(kv.Key, kv.Value));
                                    });

                                batch = new LocalStoreBatch(unprocessedEvents) { CommandsByCommandType = commandBatches };
                                _localStoreLog?.AddAsync(LogEntryType.Debug, new EventBatchCreated(batch.Events));
                                if (commandBatches.Count == 0)
                                {
                                    _localStoreLog?.AddAsync(
                                        LogEntryType.Info,
                                        new Message("No changes."));
                                    // RemoveEventsFromUnprocessedQueue is an iterator, so Count()
                                    // is what actually dequeues. Without it nothing would be
                                    // removed.
                                    RemoveEventsFromUnprocessedQueue(batch.Events.Length).Count();
                                    return;
                                }

                                // The batch is stored before writing because the command generator
                                // has already consumed these events. A failed commit must be
                                // retried with the same commands, not regenerated.
                                _uncommitedBatch = batch;
                            }

                            //Timelines are created, if they do not exist yet, before they are locked, so all
                            //timelines that the commands write to exist and none of them changes until commit.
                            var multiTimelineLock = await _changeGenerator.LockAndGetTimelinesForUpdateAsync(ct)
                                .ConfigureAwait(false);
                            using (multiTimelineLock)
                            {
                                var timelines = multiTimelineLock.Timelines;
                                foreach (var commands in batch.CommandsByCommandType)
                                {
                                    LocalStoreChangeGeneratorTimelineState[] states;
                                    try
                                    {
                                        states = await _changeGenerator.CreateChangesByTimelineKeyAsync(timelines, commands.Key, commands.Value, ct)
                                            .ConfigureAwait(false);
                                    }
                                    catch (Exception e)
                                    {
                                        // Each command of the failing batch is listed on its own
                                        // line, as its command type followed by its class name.
                                        throw new EnsureException(
                                            $"Batch execute failed. {Environment.NewLine}Commands: {Environment.NewLine + string.Join($"{Environment.NewLine}", commands.Value.Select(c => $"{commands.Key}  {c.GetType().Name}")) }",
                                            e);
                                    }

                                    foreach (var state in states)
                                    {
                                        // Timelines committed on an earlier attempt of this batch
                                        // are skipped, so a retry does not write their changes
                                        // twice.
                                        if (batch.CommitedTimelineKeys.Contains(state.TimelineKey))
                                        {
                                            // no change from this batch
                                            continue;
                                        }

                                        foreach (var change in state.Changes.Where(c => c.EntityType == EntityTypes.Activity && c.NewValues != null))
                                        {
                                            // Each activity change with new values gets a "key"
                                            // value taken from the entity key recorded for its
                                            // entity id. A missing entity id throws.
                                            change.NewValues.Values["key"] = state.EntityKeyByEntityId[change.EntityId].ToString();
                                        }
                                        // The changes are committed against the last change id
                                        // that the state was built from.
                                        await
                                            CommitChangesAsync(
                                                state.TimelineKey,
                                                state.LastChangeIdBeforeUpdate,
                                                state.Changes,
                                                ct)
                                            .ConfigureAwait(false);

                                        //Commit to uncommited batch after we are sure that commit is succeeded
                                        //This uncommited batch commiting is still not atomic, but it's also not important
                                        //since PK constrains are not broken when uncommited batches and its commited batches
                                        //are being executedocasionally after inital execution
                                        batch.CommitedTimelineKeys.Add(state.TimelineKey);
                                        _changeGenerator.CommitTimelineState(state.TimelineKey, state);
                                        _localStoreLog?.AddAsync(LogEntryType.Info, new ChangeBatchCommited(state));
                                    }

                                    // Timelines are reloaded after each command type, so the next
                                    // command type builds on the changes just committed.
                                    timelines = await Task.WhenAll(timelines.Select(t => _timelineService.GetTimelineAsync(t.TimelineKey, ct)))
                                        .ConfigureAwait(false);
                                }

                                // The batch is cleared only after all command types are committed.
                                // Any exception leaves it in place for the next flush.
                                _uncommitedBatch = null;
                                //remove from unprocessed events only what we commited
                                RemoveEventsFromUnprocessedQueue(batch.Events.Length).Count();
                            }
                            _localStoreLog?.AddAsync(LogEntryType.Debug, new FlushEnded());
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Returns a completed task when the writer was never started or has already stopped.
            if (_eventTrackerSubscription == null)
            {
                return Task.FromResult(true);
            }

            // The tracker is stopped and unsubscribed before the final flush, so no new events
            // arrive while it runs.
            _eventTracker.Stop();
            _eventTrackerSubscription.Dispose();
            _eventTrackerSubscription = null;

            var stopTask = FlushAsync(cancellationToken);
            if (_localStoreLog != null)
            {
                // The stop entry is logged whether the flush succeeded or failed. GetResult then
                // rethrows any flush exception to the caller.
                stopTask = stopTask.ContinueWith(
                    t =>
                    {
                        _localStoreLog.AddStopAsync();
                        t.GetAwaiter().GetResult();
                    },
                    cancellationToken);
            }

            return stopTask;
        }

        public void Dispose()
        {
            try
            {
                // Waits at most 3 seconds, so the flush may still be running after Dispose
                // returns. A faulted flush surfaces here as an exception and is logged.
                var waitResult = StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(3));
                if (!waitResult)
                {
                    ApplicationLog.WriteError("Writer did not stop in time.");
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private async Task<bool> IsChangeCommitedAsync(string timelineKey, RandomSequence changeId, CancellationToken cancellationToken)
        {
            var changes =
                await
                    _timelineService.GetChangesAsync(timelineKey, new[] {changeId}, cancellationToken)
                        .ConfigureAwait(false);
            return changes.Changes.Any();
        }

        private Task CommitChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, IEnumerable<Change> changes, CancellationToken cancellationToken)
        {
            var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _deviceInfoReader.GetDeviceInfo());
            return
                ExecuteTimelineServiceAsync(
                    ct => _timelineService.AddChangesAsync(timelineKey, expectedLastChangeId, changes, environment, ct),
                    cancellationToken);
        }

        private IEnumerable<object> RemoveEventsFromUnprocessedQueue(int count)
        {
            var removedCount = 0;
            object @event;
            // The count is checked before TryDequeue. Reversing the order would dequeue one event
            // beyond count and lose it.
            while (removedCount < count && _unprocessedEvents.TryDequeue(out @event))
            {
                yield return @event;
                removedCount++;
            }
        }

        private Task ExecuteTimelineServiceAsync(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
        {
            return DoExecuteTimelineService(asyncAction, cancellationToken);
        }

        /// <summary>
        /// Retries exactly once after a DBConcurrencyException. A second failure, or any other
        /// exception, propagates. Because CommitChangesAsync also goes through here inside the
        /// flush action, a commit that fails twice reruns the whole flush action once. That rerun
        /// uses the same _uncommitedBatch and skips timelines already committed.
        /// </summary>
        private async Task DoExecuteTimelineService(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
        {
            try
            {
                await asyncAction(cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (DBConcurrencyException e)
            {
                /* race condition between ticker flush and stop flush 
                 * can happen, but we must execute stop after flush, 
                 * so we can just wait for those changes to complete,
                 * and retry the action.
                 * this may happen on clients where db is slower 
                 * (processing times is more then two timer intervals)
                 * (real usecase: some virtuals)
                 */
                ApplicationLog.WriteError(e);
            }

            await asyncAction(cancellationToken).ConfigureAwait(false);
        }
    }
}
