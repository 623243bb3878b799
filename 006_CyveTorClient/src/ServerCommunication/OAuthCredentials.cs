using System.Net.Http;
using System.Net.Http.Headers;

namespace CyveTor.Client.ServerCommunication
{
    /// <summary>
    /// Sends the token from the token endpoint as a bearer token.
    /// </summary>
    public class OAuthCredentials : IServerHttpCredentials
    {
        private readonly string _token;

        public OAuthCredentials(string token)
        {
            _token = token;
        }

        public void Apply(HttpClientHandler handler)
        {
        }

        public void Apply(HttpRequestMessage request)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        }
    }
}
