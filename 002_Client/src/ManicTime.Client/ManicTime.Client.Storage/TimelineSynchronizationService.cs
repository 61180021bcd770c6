namespace ManicTime.Client
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using Oblatix.ManicTime.Shared.Logging;

    using ManicTime.Storage;

    public class TimelineSynchronizationService
    {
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
                ApplicationLog.WriteError(e);
            }
        }

        private bool IsGarbageCollectedChangeIdValid(ManicTime.Storage.RandomSequence targetLastChangeId, ManicTime.Storage.RandomSequence sourceLastLocalGarbageCollectedChangeId)
        {
            return targetLastChangeId == null
                   || sourceLastLocalGarbageCollectedChangeId == null
                   || sourceLastLocalGarbageCollectedChangeId.Equals(targetLastChangeId)
                   || sourceLastLocalGarbageCollectedChangeId.Sequence < targetLastChangeId.Sequence;
        }
    }
}
