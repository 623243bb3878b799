using System.Net.Http;

namespace CyveTor.Client.ServerCommunication
{
    public class NoCredentials : IServerHttpCredentials
    {
        public static readonly NoCredentials Value = new NoCredentials();

        public void Apply(HttpClientHandler handler)
        {
            handler.UseDefaultCredentials = false;
        }

        public void Apply(HttpRequestMessage request)
        {
        }
    }
}
