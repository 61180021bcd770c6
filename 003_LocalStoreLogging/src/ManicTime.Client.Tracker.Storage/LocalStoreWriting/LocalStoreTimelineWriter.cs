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
        private readonly Shared.Storage.Timelines.ITimelineService _timelineService;
        private readonly AggregateTimelineCommandGenerator _commandGenerator;
        private readonly LocalStoreChangeGenerator _changeGenerator;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly AsyncLock _flushLock = new AsyncLock();
        private readonly ConcurrentQueue<object> _unprocessedEvents = new ConcurrentQueue<object>();
        private readonly IDeviceInfoReader _deviceInfoReader;
        private LocalStoreLog _localStoreLog;
        private IDisposable _eventTrackerSubscription;
        private LocalStoreBatch _uncommitedBatch;

        public LocalStoreTimelineWriter(
            IEventTracker eventTracker,
            Shared.Storage.Timelines.ITimelineService timelineService,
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
            if (_eventTrackerSubscription != null)
            {
                return;
            }

            var maxLogSize = _appSettingsSnapshot.Get<int>("tracking.localStore.maxLogSize");
            if (maxLogSize > 0)
            {
                _localStoreLog = new LocalStoreLog(
                    Path.Combine(_appSettingsSnapshot.LogsDir(), "ManicTimeLocalStore.log"),
                    maxLogSize,
                    1);
                _localStoreLog.AddStartAsync();
            }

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
                            //only on first try we remove all unprocessed events, 
                            //so race condition with event tracker doesn't happen.
                            TimelineCommandGeneratorSettings generatorSettings;
                            LocalStoreBatch batch;
                            if (_uncommitedBatch != null)
                            {
                                //uncommited batch from last try
                                batch = _uncommitedBatch;
                                generatorSettings = _uncommitedBatch.CommandGeneratorSettings;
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

                                generatorSettings = new TimelineCommandGeneratorSettings(
                                    lastObservedTime, ce => _localStoreLog.AddAsync(LogEntryType.Information, ce));
                                foreach (var e in unprocessedEvents)
                                {
                                    _commandGenerator.ProcessEvent(e, generatorSettings);
                                }

                                var commandBatches = _commandGenerator.FlushCommands(generatorSettings);
                                commandBatches.ForEach(
                                    kv =>
                                    {
                                        _localStoreLog.AddAsync(
                                            LogEntryType.Debug,
                                            new CommandBatchCreated(kv.Key, kv.Value));
                                    });

                                Tuple<string[], string>[] commandExecutions;
                                if (_changeGenerator.TryGenerateChanges(commandBatches, out commandExecutions))
                                {
                                    var createdTimelinesKeys = commandBatches
                                        .Keys
                                        .Select(tct => (tct as CreateTimelineCommandType)?.TimelineKey)
                                        .Where(k => k != null)
                                        .ToArray();
                                    batch = new LocalStoreBatch(generatorSettings, commandExecutions, createdTimelinesKeys);
                                }
                                else
                                {
                                    _localStoreLog.AddAsync(
                                        LogEntryType.Information,
                                        new Message("No changes."),
                                        new CommandBatch(commandBatches));
                                    return;
                                }

                                _uncommitedBatch = batch;
                            }

                            //We use final lastObservedTime because when we reach this line we are 100% sure that all used
                            //timelines now have changes and because EnsureTimelinesAsync has very low probability to take
                            //so much time that final lastObservedTime gets to old to probably cause bad performance.
                            //That implicates that if command generator is generating create command, then last
                            //observed time will be in that command.
                            //We are passing created timelines here to prevent Oblatix.ManicTime.Shared.ApplicationLog from
                            //saying Please wait. Waiting for main app to create timeline X. Although we just have created
                            //timeline X.
                            await
                                _changeGenerator.EnsureTimelinesAsync(
                                    batch.CommandGeneratorSettings.LastObservedTime,
                                    batch.CreatedTimelineKeys,
                                    ct)
                                .ConfigureAwait(false);

                            var committedKeys = batch.CommitedTimelineKeys;
                            var allKeys = batch.ChangeCommandTimelineKeysForExecutions
                                .SelectMany(ce => ce.Item1);
                            var uncommitedTimelinesKeys = allKeys.Where(key => !committedKeys.Contains(key)).ToArray();

                            var multiTimelineLock = await _changeGenerator.LockTimelinesAsync(
                                    uncommitedTimelinesKeys,
                                    TimeSpan.FromSeconds(90),
                                    ct)
                                .ConfigureAwait(false);
                            using (multiTimelineLock)
                            {
                                var states =
                                    (await _changeGenerator.LoadStatesAsync(uncommitedTimelinesKeys, ct).ConfigureAwait(false))
                                    .ToDictionary(c => c.TimelineKey, c => c);
                                try
                                {
                                    batch.Execute(states);
                                }
                                catch (Exception e)
                                {
                                    throw new EnsureException(
                                        $"Batch execute failed. {Environment.NewLine}Commands: {Environment.NewLine + string.Join($"{Environment.NewLine}", batch.CommandBatch.Commands.Select(c => $"{c.CommandType}  {String.Join(", ", c.Parameters)}")) }",
                                        e);
                                }

                                foreach (var uncommitedTimelineKey in uncommitedTimelinesKeys)
                                {
                                    string changesKey;
                                    Change[] newChanges;
                                    RandomSequence expectedLastChangeId;
                                    var state = states[uncommitedTimelineKey];
                                    if (!batch.TryGetTimelineChanges(
                                        state,
                                        out changesKey,
                                        out newChanges,
                                        out expectedLastChangeId))
                                    {
                                        // no change from this batch
                                        continue;
                                    }

                                    await
                                        CommitChangesAsync(
                                            changesKey,
                                            expectedLastChangeId,
                                            newChanges,
                                            ct)
                                        .ConfigureAwait(false);

                                    //Commit to uncommited batch after we are sure that commit is succeeded
                                    //This uncommited batch commiting is still not atomic, but it's also not important
                                    //since PK constrains are not broken when uncommited batches and its commited batches
                                    //are being executedocasionally after inital execution
                                    batch.SetIsCommited(uncommitedTimelineKey, true);
                                }

                                _uncommitedBatch = null;
                                //remove from unprocessed events only what we commited
                                RemoveEventsFromUnprocessedQueue(batch.CommandGeneratorSettings.ProcessedEventsCount).Count();
                            }
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        private async Task CommitBatchAsync(LocalStoreBatch batch, CancellationToken cancellationToken)
        {
            foreach (var commandExecution in batch.CommandExecutions)
            {
                string changesKey;
                Change[] newChanges;
                RandomSequence expectedLastChangeId;
                if (!batch.TryGetTimelineChanges(commandExecution, out changesKey, out newChanges, out expectedLastChangeId))
                {
                    //this state wasn't commited, so we didn't generate new changes for it on this level
                    continue;
                }

                if (await IsChangeCommitedAsync(changesKey, expectedLastChangeId, cancellationToken).ConfigureAwait(false))
                {
                    // changes are beeing repeated, because of some error. Change Ids are expected, so we have detected
                    // that growth of Ids equals number of changes, or in other words, changes with Ids that we would insert,
                    // are already inserted. This is typical for remote clients, from where we are replicating if original source
                    // database has been restored to the last backup.
                    continue;
                }

                await
                    CommitChangesAsync(
                            changesKey,
                            expectedLastChangeId,
                            newChanges,
                            cancellationToken)
                        .ConfigureAwait(false);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_eventTrackerSubscription == null)
            {
                return Task.FromResult(true);
            }

            _eventTracker.Stop();
            _eventTrackerSubscription.Dispose();
            _eventTrackerSubscription = null;

            var stopTask = FlushAsync(cancellationToken);
            if (_localStoreLog != null)
            {
                stopTask = stopTask.ContinueWith(
                    t =>
                    {
                        _localStoreLog.AddStopAsync();
                    },
                    cancellationToken);
            }

            return stopTask;
        }

        public void Dispose()
        {
            try
            {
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
