/*
 * Builds HTTP senders and V3 clients. A sender combines credentials, a merged header list and the
 * V3 serializer settings. A V3 client pairs an existing sender with a server URL and the shared
 * URL cache, so the sender is created first and passed into CreateHttpClientV3.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.ServerCommunication.V3;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClientFactoryV3
    {
        private readonly UrlCache _urlCache;
        private readonly ServerHttpHeaders _serverHttpHeaders;

        public ServerHttpClientFactoryV3(UrlCache urlCache, ServerHttpHeaders serverHttpHeaders)
        {
            _urlCache = urlCache;
            _serverHttpHeaders = serverHttpHeaders;
        }

        public ServerHttpClientSender CreateHttpClientSender(
            ICredentials credentials,
            KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            // Headers come in order: the caller's headers, then the server headers, then Accept. A
            // null array from the caller counts as none.
            var requestHeaders = (defaultRequestHeaders ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Concat(_serverHttpHeaders.Enumerate())
                .Append(new KeyValuePair<string, string>("Accept", ServerHttpClientV3Settings.ContentType))
                .ToArray();

            // Null credentials fall back to CredentialCache.DefaultCredentials, the current
            // process's network credentials.
            return new ServerHttpClientSender(
                credentials ?? CredentialCache.DefaultCredentials,
                requestHeaders,
                ServerHttpClientV3Settings.SerializerSettings);
        }

        public ServerHttpClientV3 CreateHttpClientV3(ServerHttpClientSender sender, string serverUrl)
        {
            return new ServerHttpClientV3(
                sender,
                serverUrl,
                _urlCache);
        }
    }
}
