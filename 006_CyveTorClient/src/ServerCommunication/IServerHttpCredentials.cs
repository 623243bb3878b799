using System.Net.Http;

namespace CyveTor.Client.ServerCommunication
{
    /// <summary>
    /// How requests to a server authenticate: through the handler (Windows credentials) or
    /// through a request header (token).
    /// </summary>
    public interface IServerHttpCredentials
    {
        void Apply(HttpClientHandler handler);

        void Apply(HttpRequestMessage request);
    }
}
