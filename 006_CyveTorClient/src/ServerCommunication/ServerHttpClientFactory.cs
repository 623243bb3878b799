using System.Collections.Generic;
using CyveTor.Client.ServerCommunication.V3;
using CyveTor.Client.Storage.ServerCommunication;

namespace CyveTor.Client.ServerCommunication
{
    /// <summary>
    /// Every client it creates shares one URL cache, so links found once are reused by later
    /// clients of the same server.
    /// </summary>
    public class ServerHttpClientFactory
    {
        private readonly UrlCache _urlCache = new UrlCache();

        public ServerApiV3 CreateHttpClient(string serverUrl, IServerHttpCredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            return new ServerApiV3(new ServerHttpClientSender(credentials, defaultRequestHeaders), serverUrl, _urlCache);
        }
    }
}
