/*
 * Describes an HTTP result as its status code and URL, with a generic subtype that also carries a
 * deserialized resource.
 */
using System;
using System.Net;
using System.Net.Http;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpResponse
    {
        public ServerHttpResponse(HttpStatusCode statusCode, string url)
        {
            StatusCode = statusCode;
            Url = url;
        }

        public HttpStatusCode StatusCode { get; }

        public string Url { get; }

        public void EnsureSuccessCode()
        {
            // Any code from 200 through 299 passes. For example, 404 throws with the message
            // "Server responded 404 NotFound to", followed by the URL.
            if ((int)StatusCode < 200 || (int)StatusCode > 299)
            {
                throw new HttpRequestException($"Server responded {(int)StatusCode} {StatusCode} to {Url}.", null, StatusCode);
            }
        }
    }

    public class ServerHttpResponse<T> : ServerHttpResponse
    {
        public ServerHttpResponse(HttpStatusCode statusCode, string url, T resource)
            : base(statusCode, url)
        {
            Resource = resource;
        }

        public T Resource { get; }

        /// <summary>
        /// Returns a new response with the same status and URL but a resource of another type; the
        /// original response is left unchanged.
        /// </summary>
        public ServerHttpResponse<TNew> WithResource<TNew>(TNew resource)
        {
            return new ServerHttpResponse<TNew>(StatusCode, Url, resource);
        }

        public T EnsureHasContent()
        {
            // Throws only when Resource is null. For a value type T, a default value such as 0
            // still passes.
            return Resource != null ? Resource : throw new InvalidOperationException($"Server response from {Url} has no content.");
        }
    }
}
