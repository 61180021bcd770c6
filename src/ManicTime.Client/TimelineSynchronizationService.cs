/*
 * Brings a local timeline and its remote copy to the same public change log. It reads the local
 * state and publishes the timeline when the remote reports it missing, and a master timeline stops
 * there. Otherwise, right after publishing, it uploads the whole local public log. It then pulls
 * the remote changes the local side lacks, sends one batch of private changes and pulls the result
 * back. CopyNewPublicChangesAsync does the batched copying in either direction and refuses to
 * continue when the source has garbage-collected changes the target still needs.
 */
namespace ManicTime.Client
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Oblatix.ManicTime.Shared.Logging;

    using ManicTime.Storage;

    using Shared.Storage.Timelines.ChangeLogs;

    public class TimelineSynchronizationService
    {
        /// <summary>
        /// Batch size for each change read; copying loops over batches, while private changes are
        /// sent at most one batch per call.
        /// </summary>
        private const int MaxChangeCount = 100;

        public async Task SynchronizeAsync(ILocalTimelineSynchronizationDatabase localDatabase, IRemoteTimelineSynchronizationDatabase remoteDatabase, CancellationToken cancellationToken)
        {
            var localState = await localDatabase.GetTimelineStateAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new LocalTimelineNotFoundException(localDatabase.TimelineKey);

            var isPublished = false;
            try
            {
                // The result is ignored; this call only tests whether the remote timeline exists.
                await remoteDatabase.GetTimelineStateAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (RemoteTimelineNotFoundException)
            {
                await remoteDatabase.PublishTimelineAsync(localState.TimelineName, localState.SchemaType, false, cancellationToken).ConfigureAwait(false);
                isPublished = true;
            }

            // A master timeline is only published; no changes are exchanged in either direction.
            if (localState.IsMaster)
            {
                return;
            }

            string publicChangeLogLockKey = null;
            try
            {
                if (isPublished)
                {
                    // After publishing, the whole local public log is copied up from a null
                    // cursor, which also passes the garbage-collection check.
                    await CopyNewPublicChangesAsync(localDatabase, null,
                        (expectedLastChangeId, changes) => remoteDatabase.AddPublicChangesAsync(localState.SchemaType, expectedLastChangeId, changes, publicChangeLogLockKey, cancellationToken), cancellationToken).ConfigureAwait(false);
                }

                // Pulls remote changes newer than the local cursor; a null result means nothing
                // was copied, so the earlier state is kept.
                localState = await CopyNewPublicChangesAsync(remoteDatabase, localState.LastPublicChangeId,
                    (expectedLastChangeId, changes) => localDatabase.AddPublicChangesAsync(expectedLastChangeId, changes, cancellationToken), cancellationToken).ConfigureAwait(false) ?? localState;

                if (localState.PrivateChangesExist)
                {
                    // At most MaxChangeCount private changes are sent here; any beyond that are
                    // not sent in this call.
                    var privateChanges = await localDatabase.PrepareAndGetPrivateChangesAsync(localState.LastPublicChangeId, MaxChangeCount, cancellationToken).ConfigureAwait(false);
                    if (privateChanges.Length > 0)
                    {
                        await remoteDatabase.AddPublicChangesAsync(localState.SchemaType, localState.LastPublicChangeId, privateChanges, publicChangeLogLockKey, cancellationToken).ConfigureAwait(false);
                        // Pulling again from the same cursor brings the just-uploaded changes into
                        // the local public log in the order the remote recorded them.
                        await CopyNewPublicChangesAsync(remoteDatabase, localState.LastPublicChangeId,
                            (expectedLastChangeId, changes) => localDatabase.AddPublicChangesAsync(expectedLastChangeId, changes, cancellationToken), cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // Runs even on failure, so a held remote lock is released.
                await UnlockIfLockedAsync(remoteDatabase, publicChangeLogLockKey, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task<TimelineSynchronizationState> CopyNewPublicChangesAsync(ITimelineSynchronizationDatabase sourceDatabase, RandomSequence targetLastChangeId,
            Func<RandomSequence, Change[], Task<TimelineSynchronizationState>> addChangesAsync, CancellationToken cancellationToken)
        {
            // Stays null if the first fetch is empty, which tells the caller that nothing was
            // copied.
            TimelineSynchronizationState targetState = null;
            while (true)
            {
                var newChanges = await sourceDatabase.GetNewPublicChangesAsync(targetLastChangeId, MaxChangeCount, cancellationToken).ConfigureAwait(false);
                if (newChanges == null || newChanges.Changes.Length == 0)
                {
                    return targetState;
                }

                // Example: a target at sequence 50 passes against a source collected up to 40, but
                // fails against one collected up to 60, because changes after 50 may be gone.
                if (!IsGarbageCollectedChangeIdValid(targetLastChangeId, newChanges.TimelineSynchronizationState.LastGarbageCollectedChangeId))
                {
                    throw new InvalidOperationException($"Changes after {targetLastChangeId} of timeline {sourceDatabase.TimelineKey} were garbage collected.");
                }

                targetState = await addChangesAsync(targetLastChangeId, newChanges.Changes).ConfigureAwait(false);
                // The target's reported last change becomes the cursor for the next fetch and the
                // expected last change for the next add.
                targetLastChangeId = targetState.LastPublicChangeId;
            }
        }
        private async Task UnlockIfLockedAsync(IRemoteTimelineSynchronizationDatabase service, string lockKey, CancellationToken cancellationToken)
        {
            if (lockKey == null)
            {
                return;
            }

            try
            {
                await service.UnlockPublicIfLockedAsync(lockKey, cancellationToken);
            }
            catch (Exception e)
            {
                // Unlock failures are logged, not thrown, so they cannot replace an exception from
                // the synchronization itself.
                ApplicationLog.WriteError(e);
            }
        }

        private bool IsGarbageCollectedChangeIdValid(RandomSequence targetLastChangeId, RandomSequence sourceLastLocalGarbageCollectedChangeId)
        {
            // A null target cursor means copying from the start, and a null source marker means
            // nothing was collected; in either case nothing can be missing.
            return targetLastChangeId == null
                   || sourceLastLocalGarbageCollectedChangeId == null
                   || sourceLastLocalGarbageCollectedChangeId.Equals(targetLastChangeId)
                   || sourceLastLocalGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
        }
    }
}
