/*
 * Remote side of timeline synchronization. It is initialized with a timeline key, server URL and
 * credentials, and adds publishing, posting changes for a schema under a lock key, and releasing
 * that lock.
 */
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client
{
    public interface IRemoteTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
    {
        void Initialize(string timelineKey, string serverUrl, ICredentials credentials);
        Task<TimelineSynchronizationState> PublishTimelineAsync(string name, ChangeLogSchemaType schemaType, bool republish, CancellationToken cancellationToken);
        Task<TimelineSynchronizationState> AddPublicChangesAsync(ChangeLogSchemaType schemaType, ManicTime.Storage.RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken);
        /// <summary>
        /// The web implementation throws NotSupportedException for this method.
        /// </summary>
        Task UnlockPublicIfLockedAsync(string lockKey, CancellationToken cancellationToken);
    }
}
