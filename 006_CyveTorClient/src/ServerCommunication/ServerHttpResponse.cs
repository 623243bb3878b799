using System;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;

namespace CyveTor.Client.ServerCommunication
{
    public class ServerHttpResponse
    {
        public ServerHttpResponse(HttpStatusCode statusCode, HttpResponseHeaders headers)
        {
            StatusCode = statusCode;
            Headers = headers;
        }

        public HttpStatusCode StatusCode { get; }

        public HttpResponseHeaders Headers { get; }

        public Version ServerVersion => Version.TryParse(GetHeader(ServerHttpHeaders.ServerVersion), out var version) ? version : null;

        public string ServerEnvironmentId => GetHeader(ServerHttpHeaders.ServerEnvironmentId);

        public void EnsureSuccessStatusCode()
        {
            if ((int)StatusCode < 200 || (int)StatusCode > 299)
                throw new HttpStatusCodeException(StatusCode);
        }

        private string GetHeader(string name)
        {
            return Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        }
    }

    /// <summary>
    /// Resource is null when the answer had no body, or when its body could not be read, in which
    /// case ResourceDeserializationException tells why.
    /// </summary>
    public class ServerHttpResponse<T> : ServerHttpResponse
    {
        public ServerHttpResponse(HttpStatusCode statusCode, HttpResponseHeaders headers, T resource, Exception resourceDeserializationException)
            : base(statusCode, headers)
        {
            Resource = resource;
            ResourceDeserializationException = resourceDeserializationException;
        }

        public T Resource { get; }

        public Exception ResourceDeserializationException { get; }

        public ServerHttpResponse<TResource> WithResource<TResource>(TResource resource)
        {
            return new ServerHttpResponse<TResource>(StatusCode, Headers, resource, null);
        }
    }
}
