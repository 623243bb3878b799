using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Storage.ServerCommunication.V3.Resources;

namespace CyveTor.Client.Storage.Synchronization.Screenshots
{
    public class WebRemoteScreenshotSynchronizationDatabase : IRemoteScreenshotSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _serverUrl;
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;

        public WebRemoteScreenshotSynchronizationDatabase(
            ServerHttpClientFactory serverHttpClientFactory,
            string serverUrl,
            IServerHttpCredentials credentials,
            KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverUrl = serverUrl;
            _credentials = credentials;
            _defaultRequestHeaders = defaultRequestHeaders;
        }

        public async Task SendScreenshotAsync(string environmentId, ScreenshotResource screenshot, CancellationToken cancellationToken)
        {
            using (var httpClient = _serverHttpClientFactory.CreateHttpClient(_serverUrl, _credentials, _defaultRequestHeaders))
            {
                await httpClient.SendScreenshotAsync(environmentId, screenshot, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
