/*
 * Implements the remote synchronization database on top of the version 3 server HTTP client.
 * Initialize must run first, because it stores the timeline key, server URL and credentials that
 * every later call uses to build a fresh client. Each remote operation follows the same path:
 * build a client, send the request, require a success code and a content body, then map the
 * returned timeline resource into a TimelineSynchronizationState. Change ids travel as strings:
 * RandomSequence values are formatted with ToString on the way out and parsed back from the
 * response.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Synchronization
{
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        /// <summary>
        /// Factory used by CreateClient on every call; no client instance is kept between calls.
        /// </summary>
        private readonly ServerHttpClientFactoryV3 _serverHttpClientFactory;
        /// <summary>
        /// Server URL and credentials are set once by Initialize and read each time a client is
        /// built.
        /// </summary>
        private string _serverUrl;
        private ICredentials _credentials;

        public WebRemoteTimelineSynchronizationDatabase(ServerHttpClientFactoryV3 serverHttpClientFactory)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
        }

        public string TimelineKey { get; private set; }

        /// <summary>
        /// Can be called only once. A non-null TimelineKey marks the instance as initialized, so a
        /// second call throws InvalidOperationException. A null URL or a null or empty key is
        /// rejected before any state is stored. Null credentials are not checked.
        /// </summary>
        public void Initialize(string timelineKey, string serverUrl, ICredentials credentials)
        {
            if (serverUrl == null)
            {
                throw new ArgumentNullException("serverUrl");
            }
            if (string.IsNullOrEmpty(timelineKey))
            {
                throw new ArgumentException("Invalid timeline key.");
            }
            if (TimelineKey != null)
            {
                throw new InvalidOperationException("Already initialized");
            }
            TimelineKey = timelineKey;
            _serverUrl = serverUrl;
            _credentials = credentials;
        }

        public async Task<TimelineSynchronizationState> PublishTimelineAsync(string name, ChangeLogSchemaType schemaType, bool republish, CancellationToken cancellationToken)
        {
            var serverHttpClient = CreateClient();

            // A new client is created per request from the stored credentials and URL.
            ServerHttpResponse<V3TimelineResource> response = await serverHttpClient.PublishTimeline(
                TimelineKey,
                name,
                V3TimelineSchemaResource.Create(schemaType),
                republish,
                cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessCode();
            V3TimelineResource result = response.EnsureHasContent();

            return CreateTimelineSynchronizationState(result);
        }

        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(CancellationToken cancellationToken)
        {
            var serverHttpClient = CreateClient();

            ServerHttpResponse<V3TimelineResource> response = await serverHttpClient.GetTimelineAsync(
                TimelineKey,
                cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessCode();
            // A success code with no resource is taken to mean the timeline does not exist on the
            // server. This check runs before EnsureHasContent so that callers get
            // RemoteTimelineNotFoundException and not the generic content failure.
            if (response.Resource == null)
            {
                throw new RemoteTimelineNotFoundException(TimelineKey);
            }
            V3TimelineResource result = response.EnsureHasContent();

            return CreateTimelineSynchronizationState(result);
        }

        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            var serverHttpClient = CreateClient();

            // A null afterChangeId is sent on as null instead of being formatted.
            ServerHttpResponse<V3TimelineResource> response = await serverHttpClient.GetChangesAsync(
                TimelineKey,
                afterChangeId != null ? afterChangeId.ToString() : null,
                maxChangeCount,
                cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessCode();
            V3TimelineResource result = response.EnsureHasContent();

            // Pairs the timeline state from the same response with its changes, which are
            // converted to the shared Change type in the order the server returned them.
            return new TimelineSynchroniationChanges(
                CreateTimelineSynchronizationState(result),
                result.Changes.Select(c => c.CreateChange()).ToArray());
        }

        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(ChangeLogSchemaType schemaType, RandomSequence expectedLastChangeId, Change[] changes, string publicChangeLogLockKey, CancellationToken cancellationToken)
        {
            var serverHttpClient = CreateClient();
            
            // The expected last change id is sent with the batch, formatted as a string or left
            // null, together with the schema and the converted changes.
            var changesRequest = new V3ChangesPostRequestResource
            {
                Schema = V3TimelineSchemaResource.Create(schemaType),
                ExpectedLastChangeId = expectedLastChangeId != null ? expectedLastChangeId.ToString() : null,
                Changes = changes.Select(V3ChangeResource.Create).ToArray()
            };

            ServerHttpResponse<V3TimelineResource> response = await serverHttpClient.SendChangesAsync(TimelineKey, changesRequest, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessCode();

            V3TimelineResource result = response.EnsureHasContent();

            // Builds the same state as CreateTimelineSynchronizationState from the response
            // fields, including the same two boolean values.
            return new TimelineSynchronizationState(
                result.Name,
                result.Schema.CreateSchemaType(),
                RandomSequence.Parse(result.LastChangeId),
                false,
                RandomSequence.Parse(result.LastGarbageCollectedChangeId), 
                true);
        }

        /// <summary>
        /// Unlocking is not supported by this implementation: any call throws
        /// NotSupportedException.
        /// </summary>
        public Task UnlockPublicIfLockedAsync(string lockKey, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a sender from the stored credentials, passing null as its second argument, and
        /// then a V3 client for the stored URL. It relies on Initialize having set both values.
        /// </summary>
        private ServerHttpClientV3 CreateClient()
        {
            return _serverHttpClientFactory.CreateHttpClientV3(_serverHttpClientFactory.CreateHttpClientSender(_credentials, null), _serverUrl);
        }

        private void AssertInitialized()
        {
            if (TimelineKey == null)
            {
                throw new InvalidOperationException("Not initialized.");
            }
        }

        /// <summary>
        /// Parses the last change id and the last garbage-collected change id with
        /// RandomSequence.Parse and passes fixed values for the two boolean arguments, false and
        /// true.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(V3TimelineResource timeline)
        {
            return new TimelineSynchronizationState(timeline.Name, timeline.Schema.CreateSchemaType(), RandomSequence.Parse(timeline.LastChangeId), false, RandomSequence.Parse(timeline.LastGarbageCollectedChangeId), true);
        }
    }
}
