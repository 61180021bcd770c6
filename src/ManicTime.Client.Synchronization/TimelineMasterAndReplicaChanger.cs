/*
 * Switches local timelines between master and replica to match the server timelines listed in
 * global settings. A timeline with a private change log that no server timeline includes becomes a
 * master. One without a private change log that some server timeline includes becomes a replica.
 * For each such timeline the code takes an update lock and then an exclusive lock, reloads the
 * timeline under them and asks the timeline service to make the change. Cancellation or a lock
 * timeout ends the whole pass quietly, and the remaining timelines wait for the next call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Synchronization {
    public partial class TimelineMasterAndReplicaChanger {
        private readonly GlobalAppSettings _appSettings;
        private readonly ITimelineCache _timelineCache;
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly AsyncLock _asyncLock = new();

        public TimelineMasterAndReplicaChanger(
            GlobalAppSettings appSettings, ITimelineCache timelineCache, ITimelineService timelineService, TimelineLockService timelineLockService
        ) {
            _appSettings = appSettings;
            _timelineCache = timelineCache;
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
        }

        public async Task CheckTimelinesAsync(CancellationToken cancellationToken) {
            // The try wraps the entire loop, so a cancellation or timeout at one timeline also
            // skips every later one; other exceptions reach the caller.
            try {
                var serverTimelines = _appSettings.Settings.Data.ServerTimelines;
                // Only a null list skips the pass. An empty array still lets every timeline that
                // has a private change log become a master, because no server timeline includes
                // it.
                if (serverTimelines == null) {
                    return;
                }

                var timelines = await _timelineCache.GetAllTimelinesAsync(cancellationToken).ConfigureAwait(false);
                foreach (var timeline in timelines) {
                    // At most one of the two can be true, since one needs a private change log and
                    // the other needs none.
                    var shouldChangeToMaster = ShouldChangeToMaster(timeline, serverTimelines);
                    var shouldChangeToReplica = ShouldChangeToReplica(timeline, serverTimelines);

                    // Don't lock rarely used timelines.
                    if (!shouldChangeToMaster && !shouldChangeToReplica) continue;

                    // Each lock waits at most 3 seconds. The exclusive lock is released before the
                    // update lock because nested using blocks dispose in reverse order.
                    using (var updateLock = await _timelineLockService.LockTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false))
                    using (var timelineLock = await _timelineLockService.LockTimelineAsync(timeline.TimelineKey, LockType.Exclusive, TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false)) {
                        // Reload timeline.
                        var reloadedTimeline = await _timelineService.GetTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
                        // The timeline is read again under the locks because the cached copy was
                        // taken before locking; a timeline that has disappeared is skipped.
                        if (reloadedTimeline == null) continue;

                        // The choice still comes from the cached copy, while the IfRequired calls
                        // work on the reloaded timeline.
                        if (shouldChangeToMaster) {
                            bool wasChanged = await _timelineService.ChangeToMasterIfRequiredAsync(reloadedTimeline, cancellationToken).ConfigureAwait(false);
                            if (wasChanged) {
                                timelineLock.AccessMode = LockType.Exclusive;
                            }
                        } else if (shouldChangeToReplica) {
                            bool wasChanged = await _timelineService.ChangeToReplicaIfRequiredAsync(
                                reloadedTimeline, NullResetHandler.Default, cancellationToken).ConfigureAwait(false);
                            if (wasChanged) {
                                timelineLock.AccessMode = LockType.Exclusive;
                            }
                        }
                    }
                }
            } catch (OperationCanceledException) {
            } catch (TimeoutException) {
            }
        }

        /// <summary>
        /// Example: a timeline with a private change log whose schema type name no server
        /// timeline's Includes accepts gives true.
        /// </summary>
        private static bool ShouldChangeToMaster(Timeline timeline, SettingsServerTimeline[] serverTimelines) {
            return timeline.PrivateChangeLog != null && !serverTimelines.Any(timeline.IsIncludedByServerTimeline);
        }

        /// <summary>
        /// Example: a timeline without a private change log whose schema type name is accepted by
        /// any server timeline gives true.
        /// </summary>
        private static bool ShouldChangeToReplica(Timeline timeline, SettingsServerTimeline[] serverTimelines) {
            return timeline.PrivateChangeLog == null && serverTimelines.Any(timeline.IsIncludedByServerTimeline);
        }
    }
}
