using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CyveTor.Client.ServerCommunication
{
    /// <summary>
    /// Sends requests with the default headers. Requests with own credentials go through a client
    /// of their own; the others share the client built for the sender's credentials.
    /// </summary>
    public class ServerHttpClientSender : IDisposable
    {
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;
        private readonly HttpClient _httpClient;

        public ServerHttpClientSender(IServerHttpCredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            _credentials = credentials ?? NoCredentials.Value;
            _defaultRequestHeaders = defaultRequestHeaders ?? new KeyValuePair<string, string>[0];
            _httpClient = CreateHttpClient(_credentials);
        }

        public async Task<ServerHttpResponse> SendAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            using (var response = await SendMessageAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var result = new ServerHttpResponse(response.StatusCode, response.Headers);
                if (request.EnsureSuccessStatusCode)
                    result.EnsureSuccessStatusCode();
                return result;
            }
        }

        public async Task<ServerHttpResponse<T>> SendAsync<T>(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            using (var response = await SendMessageAsync(request, cancellationToken).ConfigureAwait(false))
            {
                if (request.EnsureSuccessStatusCode && !response.IsSuccessStatusCode)
                    throw new HttpStatusCodeException(response.StatusCode);

                var resource = default(T);
                Exception deserializationException = null;
                if (response.IsSuccessStatusCode || !request.IgnoreUnsuccessfulContent)
                {
                    var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    try
                    {
                        resource = JsonConvert.DeserializeObject<T>(content, ServerHttpSettings.SerializerSettings);
                    }
                    catch (JsonException e) when (!response.IsSuccessStatusCode)
                    {
                        deserializationException = e;
                    }
                }

                return new ServerHttpResponse<T>(response.StatusCode, response.Headers, resource, deserializationException);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private async Task<HttpResponseMessage> SendMessageAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            var message = new HttpRequestMessage(request.Method, request.Url) { Content = request.Content };
            foreach (var header in _defaultRequestHeaders.Concat(request.Headers))
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);

            var credentials = request.Credentials ?? _credentials;
            credentials.Apply(message);

            if (ReferenceEquals(credentials, _credentials))
                return await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);

            using (var httpClient = CreateHttpClient(credentials))
                return await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }

        private static HttpClient CreateHttpClient(IServerHttpCredentials credentials)
        {
            var handler = new HttpClientHandler();
            credentials.Apply(handler);
            return new HttpClient(handler);
        }
    }
}
