/*
 * Gives the synchronization code access to one local timeline through the timeline service, with
 * the key fixed once by Initialize. Reads go straight to the service. Adding public changes and
 * preparing private changes first take the timeline's update lock, which waits up to 5 seconds.
 * Each result that describes the timeline is reduced to a TimelineSynchronizationState built from
 * its name, schema type and change log ranges.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client {
    /// <summary>
    /// Local counterpart of RemoteTimelineNotFoundException. Both derive from
    /// TimelineNotFoundException, so catching the base type handles either one.
    /// </summary>
    public class LocalTimelineNotFoundException : TimelineNotFoundException {
        public LocalTimelineNotFoundException(string timelineKey) : base(timelineKey) {
        }
    }

    public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        /// <summary>
        /// Limits how long a write waits for the timeline's update lock.
        /// </summary>
        private static readonly TimeSpan TimelineLockTimeout = TimeSpan.FromSeconds(5);

        public LocalTimelineSynchronizationDatabase(ITimelineService timelineService, TimelineLockService timelineLockService) {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
        }

        #region Properties

        public string TimelineKey { get; private set; }

        #endregion

        #region Public methods

        /// <summary>
        /// Rejects null or empty keys and any second call, even with the same key, so each instance
        /// serves exactly one timeline.
        /// </summary>
        public void Initialize(string timelineKey) {
            if (string.IsNullOrEmpty(timelineKey))
                throw new ArgumentException("Invalid timeline key.", nameof(timelineKey));

            if (TimelineKey != null)
                throw new InvalidOperationException("Already initialized");

            TimelineKey = timelineKey;
        }

        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(CancellationToken cancellationToken) {
            AssertInitialized();

            var timeline = await _timelineService.GetTimelineAsync(TimelineKey, cancellationToken);
            // A missing timeline returns null rather than throwing LocalTimelineNotFoundException.
            if (timeline == null)
                return null;

            return CreateTimelineSynchronizationState(timeline);
        }

        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(
            RandomSequence expectedLastChangeId, Change[] changes,
            CancellationToken cancellationToken
        ) {
            // The using declaration holds the update lock until the method returns, so both the
            // change log update and the state built from its result happen under the lock.
            using var _ = await LockTimelineForUpdateAsync(cancellationToken).ConfigureAwait(false);
            
            var timeline = await _timelineService.UpdateTimelineAndPublicChangeLogAsync(
                TimelineKey, expectedLastChangeId, changes, cancellationToken).ConfigureAwait(false);
            
            return CreateTimelineSynchronizationState(timeline);
        }

        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(
            RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken
        ) {
            AssertInitialized();

            try {
                // Unlike the write paths, this read does not take the update lock.
                var timelineAndChanges = await _timelineService.GetNewPublicChangesAsync(
                    TimelineKey, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
                // The state and the change list both come from the one service result.
                return new TimelineSynchroniationChanges(
                    CreateTimelineSynchronizationState(timelineAndChanges.Timeline), timelineAndChanges.Changes);
            } catch (DBConcurrencyException) {
                // This could happen if one client deletes timeline, and while other is checking for changes timeline
                // schema is being replaced (timeline is being swapped because of lost data).
                return null;
            }
        }

        public async Task<Change[]> PrepareAndGetPrivateChangesAsync(
            RandomSequence expectedLastChangeId, int maxChangeCount,
            CancellationToken cancellationToken
        ) {
            AssertInitialized();

            using var _ = await LockTimelineForUpdateAsync(cancellationToken).ConfigureAwait(false);
            // The service is given the expected last change id and the change limit; only the
            // Changes part of its result is returned.
            var timelineChanges = await _timelineService.PreparePrivateChangesAsync(
                TimelineKey, expectedLastChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
            return timelineChanges.Changes;
        }

        #endregion

        #region Non-public methods

        /// <summary>
        /// TimelineKey stays null until Initialize succeeds, so this guard rejects calls made
        /// before it.
        /// </summary>
        private void AssertInitialized() {
            if (TimelineKey == null)
                throw new InvalidOperationException("Not initialized.");
        }

        private Task<IDisposable> LockTimelineForUpdateAsync(CancellationToken cancellationToken) {
            return _timelineLockService.LockTimelineForUpdateAsync(TimelineKey, TimelineLockTimeout, cancellationToken);
        }

        /// <summary>
        /// A public log without a committed range gives a null last change id. The fourth argument
        /// is true only when a private log exists and has a committed end. The last argument is
        /// true when there is no private log at all. Example: no private log and a public range
        /// ending at X gives X, false, ..., true.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(Timeline timeline) {
            return new TimelineSynchronizationState(
                timeline.Name, timeline.Schema.Type, timeline.PublicChangeLog.CommitedRange?.To,
                timeline.PrivateChangeLog?.CommitedRange?.To != null, timeline.PublicChangeLog.LastGarbageCollectedChangeId,
                timeline.PrivateChangeLog == null);
        }

        #endregion
    }
}
