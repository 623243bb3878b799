using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Common.Servers.Web;

namespace CyveTor.Client.ServerCommunication
{
    /// <summary>
    /// Checks a server address and sign-in: ntlm servers with the given or the Windows
    /// credentials, the others with a token for username and password.
    /// </summary>
    public class TestServerConnection
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly ServerHttpHeaders _serverHttpHeaders;

        public TestServerConnection(ServerHttpClientFactory serverHttpClientFactory, ServerHttpHeaders serverHttpHeaders)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverHttpHeaders = serverHttpHeaders;
        }

        public async Task<HttpAuthenticationResult> TestAsync(string serverUrl, string username, string password, CancellationToken cancellationToken)
        {
            using (var api = _serverHttpClientFactory.CreateHttpClient(serverUrl, NoCredentials.Value, _serverHttpHeaders.GetDefaultRequestHeaders()))
            {
                var authenticationType = await api.GetAuthenticationTypeAsync(cancellationToken).ConfigureAwait(false);
                if (authenticationType == HttpAuthenticationMethods.Ntlm)
                {
                    var credentials = string.IsNullOrEmpty(username) ? CredentialCache.DefaultCredentials : new NetworkCredential(username, password);
                    return await api.AuthenticateNtlmAsync(credentials, cancellationToken).ConfigureAwait(false);
                }

                return await api.AuthenticateOAuthAsync(username, password, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
