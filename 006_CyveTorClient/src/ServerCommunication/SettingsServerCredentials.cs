using System.Net;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Common.Servers.Web;

namespace CyveTor.Client.ServerCommunication
{
    public static class SettingsServerCredentials
    {
        /// <summary>
        /// A stored token wins; an ntlm server without one gets the Windows credentials.
        /// </summary>
        public static IServerHttpCredentials GetCredentials(this SettingsServer server)
        {
            if (server.AuthenticationToken != null)
                return new OAuthCredentials(server.AuthenticationToken);

            if (server.AuthenticationType == HttpAuthenticationMethods.Ntlm)
                return new NtlmCredentials(CredentialCache.DefaultCredentials);

            return NoCredentials.Value;
        }
    }
}
