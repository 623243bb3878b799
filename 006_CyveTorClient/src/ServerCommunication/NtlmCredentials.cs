using System.Net;
using System.Net.Http;

namespace CyveTor.Client.ServerCommunication
{
    public class NtlmCredentials : IServerHttpCredentials
    {
        private readonly ICredentials _credentials;

        public NtlmCredentials(ICredentials credentials)
        {
            _credentials = credentials;
        }

        public void Apply(HttpClientHandler handler)
        {
            handler.Credentials = _credentials;
        }

        public void Apply(HttpRequestMessage request)
        {
        }
    }
}
