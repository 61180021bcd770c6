/*
 * Asynchronous HTTP contract for version 3 of the server API: reading the home and timeline
 * resources, deleting and publishing timelines, and reading or posting timeline changes. Each call
 * returns a response wrapper, which callers check for success and content before using it.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.V3.Resources;

namespace ManicTime.Client.ServerCommunication.V3
{
    public interface IServerHttpClientV3
    {
        Task<ServerHttpResponse<V3HomeResource>> GetHomeAsync(CancellationToken cancellationToken);
        Task<ServerHttpResponse<V3TimelinesResource>> GetTimelinesAsync(CancellationToken cancellationToken);
        Task<ServerHttpResponse<V3TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        Task<ServerHttpResponse> DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken);
        /// <summary>
        /// The republish flag is passed straight to the server together with the timeline key, name
        /// and schema resource.
        /// </summary>
        Task<ServerHttpResponse<V3TimelineResource>> PublishTimeline(string timelineKey, string name, V3TimelineSchemaResource schema, bool republish, CancellationToken cancellationToken);
        /// <summary>
        /// The change id is sent as a string; the web synchronization database passes null when it
        /// has no id. A null maxChangeCount leaves the count unset.
        /// </summary>
        Task<ServerHttpResponse<V3TimelineResource>> GetChangesAsync(string timelineKey, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken);
        Task<ServerHttpResponse<V3TimelineResource>> SendChangesAsync(string timelineKey, V3ChangesPostRequestResource changes, CancellationToken cancellationToken);
    }

}
