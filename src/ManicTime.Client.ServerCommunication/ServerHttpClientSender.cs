/*
 * Sends JSON requests over HTTP and reads back JSON responses. Each instance owns a single
 * HttpClient that is built with the given credentials and default headers. Each call serializes
 * the body, adds the per-call headers and sends the request. It then checks the status code before
 * reading the body, and wraps the deserialized body in a ServerHttpResponse. The same serializer
 * settings are used for both writing and reading.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClientSender
    {
        private readonly HttpClient _httpClient;
        private readonly JsonSerializerSettings _serializerSettings;

        public ServerHttpClientSender(ICredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders,
            JsonSerializerSettings serializerSettings)
        {
            // The credentials are set on the handler, so every request from this client uses them.
            _httpClient = new HttpClient(new HttpClientHandler { Credentials = credentials });
            foreach (var header in defaultRequestHeaders)
            {
                // Headers are added without validation, so values the strict header parser would
                // reject still go out.
                _httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }
            _serializerSettings = serializerSettings;
        }

        public async Task<ServerHttpResponse> SendAsync(HttpMethod method, string url, object body, string contentType,
            KeyValuePair<string, string>[] requestHeaders, CancellationToken cancellationToken)
        {
            // Uses the generic path with object and returns it as the base response type, so
            // callers that do not need the body still get the status check.
            return await SendAsync<object>(method, url, body, contentType, requestHeaders, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerHttpResponse<T>> SendAsync<T>(HttpMethod method, string url, object body, string contentType,
            KeyValuePair<string, string>[] requestHeaders, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, url))
            {
                // With a null body no content is sent, and contentType is ignored.
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, _serializerSettings), Encoding.UTF8);
                    // Replaces the media type that StringContent sets by default with the caller's
                    // content type.
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                }
                // A null header array is treated as empty.
                foreach (var header in requestHeaders ?? new KeyValuePair<string, string>[0])
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var serverResponse = new ServerHttpResponse<T>(response.StatusCode, url, default(T));
                    // A status outside 200–299 throws here, before the body is read.
                    serverResponse.EnsureSuccessCode();
                    var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                    // An empty body gives default(T), which is null for reference types; anything
                    // else is deserialized as T.
                    return serverResponse.WithResource(string.IsNullOrEmpty(content)
                        ? default(T)
                        : JsonConvert.DeserializeObject<T>(content, _serializerSettings));
                }
            }
        }
    }
}
