using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace CyveTor.Client.ServerCommunication
{
    /// <summary>
    /// One request; without own credentials it goes with the sender's. By default a non-success
    /// answer throws HttpStatusCodeException.
    /// </summary>
    public class ServerHttpRequest
    {
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();

        public ServerHttpRequest(HttpMethod method, string url)
        {
            Method = method;
            Url = url;
        }

        public ServerHttpRequest(HttpMethod method, string url, object content, string contentType, JsonSerializerSettings serializerSettings)
            : this(method, url)
        {
            Content = new StringContent(JsonConvert.SerializeObject(content, serializerSettings), Encoding.UTF8, contentType);
        }

        public HttpMethod Method { get; }
        public string Url { get; }
        public HttpContent Content { get; private set; }
        public IEnumerable<KeyValuePair<string, string>> Headers => _headers;
        public IServerHttpCredentials Credentials { get; private set; }
        public bool EnsureSuccessStatusCode { get; private set; } = true;

        /// <summary>
        /// When set, the body of a non-success answer is not read as a resource.
        /// </summary>
        public bool IgnoreUnsuccessfulContent { get; private set; }

        public ServerHttpRequest AddHeader(KeyValuePair<string, string> header)
        {
            _headers.Add(header);
            return this;
        }

        public ServerHttpRequest SetCredentials(IServerHttpCredentials credentials)
        {
            Credentials = credentials;
            return this;
        }

        public ServerHttpRequest DisableEnsureSuccessStatusCode(bool ignoreUnsuccessfulContent)
        {
            EnsureSuccessStatusCode = false;
            IgnoreUnsuccessfulContent = ignoreUnsuccessfulContent;
            return this;
        }

        public ServerHttpRequest SetContent(HttpContent content)
        {
            Content = content;
            return this;
        }
    }
}
