using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Common.Messaging;
using Oblatix.CyveTor.Common.ServerHttp;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Client.TagCombinations.ServerTagCombinations
{
    /// <summary>
    /// Fetches a server's tag combinations; as message handler it asks the primary server.
    /// </summary>
    public class ServerTagCombinationListService : IMessageRequestHandler<ServerHttpGetTagSourceRequest, ServerHttpGetTagSourceResponse>
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly ServerHttpHeaders _serverHttpHeaders;
        private readonly GlobalAppSettings _appSettings;

        public ServerTagCombinationListService(ServerHttpClientFactory serverHttpClientFactory, ServerHttpHeaders serverHttpHeaders, GlobalAppSettings appSettings)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverHttpHeaders = serverHttpHeaders;
            _appSettings = appSettings;
        }

        public async Task<ServerTagCombinationList> GetServerTagCombinationListAsync(SettingsServer server, string etag, CancellationToken cancellationToken)
        {
            using (var api = _serverHttpClientFactory.CreateHttpClient(server.Url, server.GetCredentials(), _serverHttpHeaders.GetDefaultRequestHeaders()))
            {
                return await api.GetTagSourceAsync(etag, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ServerHttpGetTagSourceResponse> HandleAsync(ServerHttpGetTagSourceRequest request, CancellationToken cancellationToken)
        {
            var server = _appSettings.GetSnapshot().GetServer();
            if (server == null)
            {
                throw new InvalidOperationException("No server configured.");
            }

            return new ServerHttpGetTagSourceResponse(await GetServerTagCombinationListAsync(server, request.ETag, cancellationToken).ConfigureAwait(false));
        }
    }
}
