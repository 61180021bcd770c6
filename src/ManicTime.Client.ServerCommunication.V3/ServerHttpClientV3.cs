/*
 * Talks to a server's V3 API by following links instead of building URLs. The home resource at the
 * server URL gives the timelines URL, the timelines list gives each timeline's self link, and a
 * timeline's links give its get-changes and add-changes URLs. UrlCache holds these URLs per server
 * URL, timeline key and link name, so a later call can go straight to a stored URL. If a call to a
 * cached URL throws, the error is logged and the code finds the link again from the home resource.
 * Every request goes through the shared ServerHttpClientSender.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.ServerCommunication.V3.Resources;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication.V3
{
    /// <summary>
    /// Client for one server. The server URL is both the API entry point and the first part of
    /// every cache key.
    /// </summary>
    public class ServerHttpClientV3 : IServerHttpClientV3
    {
        private readonly ServerHttpClientSender _sender;
        private readonly string _serverUrl;
        private readonly UrlCache _urlCache;

        public ServerHttpClientV3(ServerHttpClientSender sender, string serverUrl, UrlCache urlCache)
        {
            // Only serverUrl is checked here, because every request and every cache lookup starts
            // from it.
            if (serverUrl == null) throw new ArgumentNullException("serverUrl");
            _sender = sender;
            _serverUrl = serverUrl;
            _urlCache = urlCache;
        }

        public Task<ServerHttpResponse<V3HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
        {
            // The home resource is the root of link discovery. It is a plain GET on the server URL
            // with no body, content type or extra header argument.
            return _sender.SendAsync<V3HomeResource>(HttpMethod.Get, _serverUrl, null, null, null, cancellationToken);
        }

        public async Task<ServerHttpResponse<V3TimelinesResource>> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            // The home resource is fetched again on every call. The timelines URL itself is never
            // cached.
            var urlResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var timelinesUrl = urlResponse.Resource.Links.Url("manictime/timelines");
            if (timelinesUrl == null)
            {
                throw new InvalidOperationException("Timelines link not present.");
            }

            return await _sender.SendAsync<V3TimelinesResource>(HttpMethod.Get, timelinesUrl, null, null, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerHttpResponse<V3TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // Tries the cached self link first. A null result means either there was no cache
            // entry or the cached request threw.
            var cachedResponse = await TryGetTimelineFromCachedUrlAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (cachedResponse != null)
            {
                return cachedResponse;
            }

            var response = await GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // SingleOrDefault gives null when no timeline has this key and throws if two timelines
            // share it.
            var timeline = response.Resource.Timelines.SingleOrDefault(t => t.TimelineKey == timelineKey);

            if (timeline != null)
            {
                // Stores the self link so the next GetTimelineAsync for this key can skip the home
                // and timelines requests.
                _urlCache.AddTimelineUrl(_serverUrl, timelineKey, "self", timeline.Links.Url("self"));
            }

            // Returns the timelines response with its resource replaced by the matching timeline.
            // That resource may be null, which is why the callers below check Resource.
            return response.WithResource(timeline);
        }

        public async Task<ServerHttpResponse> DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // Goes through GetTimelineAsync, so a cached self link can save the discovery
            // requests.
            var timelineResponse = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timelineResponse.Resource == null)
            {
                throw new InvalidOperationException(string.Format("Timeline {0} not found on server '{1}'.", timelineKey, _serverUrl));
            }

            // The delete goes to the timeline's own self link, not to a URL built from the key.
            return await _sender.SendAsync(HttpMethod.Delete, timelineResponse.Resource.Links.Url("self"), null, null, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerHttpResponse<V3TimelineResource>> PublishTimeline(string timelineKey, string name, V3TimelineSchemaResource schema, bool republish, CancellationToken cancellationToken)
        {
            var urlResponse = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
            var timelinesUrl = urlResponse.Resource.Links.Url("manictime/timelines");
            if (timelinesUrl == null)
            {
                throw new InvalidOperationException("Cannot publish timelines to selected server.");
            }

            // The new timeline is described in the body and POSTed to the timelines collection URL
            // from the home resource.
            var timelineResource = new V3TimelineResource
            {
                TimelineKey = timelineKey,
                Name = name,
                Schema = schema,
                UpdateProtocol = "Changes",
                Republish = republish
            };

            return await _sender.SendAsync<V3TimelineResource>(HttpMethod.Post, timelinesUrl, timelineResource, ServerHttpClientV3Settings.ContentType, null, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerHttpResponse<V3TimelineResource>> GetChangesAsync(string timelineKey, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            // The lookup uses the same server, key and link-name triple that AddTimelineUrl stores
            // under.
            var cachedUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/getchanges");

            if (cachedUrl != null)
            {
                try
                {
                    // Only an exception triggers the fallback. An error response that does not
                    // throw is returned as it is.
                    return await GetChangesFromUrlAsync(cachedUrl, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    // The exception is logged and swallowed so that control falls through to
                    // finding the link again.
                    ApplicationLog.WriteError(exception);
                }
            }

            // On a cache miss or a failed cached call, the timeline is looked up to read its
            // current get-changes link.
            var timelineResponse = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            if (timelineResponse.Resource == null)
            {
                throw new InvalidOperationException("Timeline not found: " + timelineKey);
            }

            cachedUrl = timelineResponse.Resource.Links.Url("manictime/getchanges");
            if (cachedUrl == null)
            {
                throw new InvalidOperationException($"Timeline '{timelineKey}' does not contain get changes link.");
            }

            return await GetChangesFromUrlAsync(timelineResponse.Resource.Links.Url("manictime/getchanges"), afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerHttpResponse<V3TimelineResource>> SendChangesAsync(string timelineKey,
            V3ChangesPostRequestResource changes, CancellationToken cancellationToken)
        {
            var cachedUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges");

            if (cachedUrl != null)
            {
                try
                {
                    return await _sender.SendAsync<V3TimelineResource>(HttpMethod.Post, cachedUrl, changes, ServerHttpClientV3Settings.ContentType, null,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            }

            // Same pattern as GetChangesAsync: use the cached add-changes URL first, then look up
            // the timeline.
            var timelineResponse = await GetTimelineAsync(timelineKey, cancellationToken);
            if (timelineResponse.Resource == null)
            {
                throw new InvalidOperationException("Timeline not found: " + timelineKey);
            }

            cachedUrl = timelineResponse.Resource.Links.Url("manictime/addchanges");
            if (cachedUrl == null)
            {
                throw new InvalidOperationException($"Timeline '{timelineKey}' does not contain add changes link.");
            }

            // Caches the discovered add-changes URL so the next send for this timeline skips the
            // lookup.
            _urlCache.AddTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges", cachedUrl);

            return await _sender.SendAsync<V3TimelineResource>(HttpMethod.Post, cachedUrl, changes, ServerHttpClientV3Settings.ContentType, null, cancellationToken).ConfigureAwait(false);
        }

        private Task<ServerHttpResponse<V3TimelineResource>> GetChangesFromUrlAsync(string changesUrl, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            // Builds the query on the changes URL. For example, maxChangeCount 500 becomes the
            // string "500", and no limit passes null for that parameter.
            var url = new UriBuilder(changesUrl)
                .WithQueryParameter("afterChangeId", afterChangeId)
                .WithQueryParameter("maxChangeCount", maxChangeCount == null ? null : maxChangeCount.Value.ToString())
                .ToString();

            return _sender.SendAsync<V3TimelineResource>(HttpMethod.Get, url, null, null, null, cancellationToken);
        }

        /// <summary>
        /// Returns null both when no self link is cached and when the cached request threw. The
        /// caller then falls back to the timelines list.
        /// </summary>
        private async Task<ServerHttpResponse<V3TimelineResource>> TryGetTimelineFromCachedUrlAsync(string timelineKey, CancellationToken cancellationToken)
        {
            var url = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "self");
            if (url != null)
            {
                try
                {
                    return await _sender.SendAsync<V3TimelineResource>(HttpMethod.Get, url, null, null, null, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                    // A failed self link is removed so the next call finds it again instead of
                    // repeating the failing request.
                    _urlCache.RemoveTimelineUrl(_serverUrl, timelineKey, "self");
                }
            }

            return null;
        }
    }
}
