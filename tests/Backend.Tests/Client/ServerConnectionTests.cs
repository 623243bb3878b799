using System.Threading;
using System.Threading.Tasks;
using Backend.Tests.Sync;
using CyveTor.Client.ServerCommunication;
using Oblatix.CyveTor.Common.Servers.Web;
using Xunit;

namespace Backend.Tests.Client
{
    public class ServerConnectionTests
    {
        [Fact]
        public async Task BadCredentials_GiveInvalidCredentials()
        {
            var (server, url) = await TimelineSynchronizationTests.StartServerAsync();
            await using (server)
            using (var storage = await ClientServicesTests.CreateStorageAsync())
            {
                var result = await storage.Resolve<TestServerConnection>().TestAsync(url, "alice", "wrong", CancellationToken.None);

                Assert.Equal(HttpAuthenticationStatus.InvalidCredentials, result.Status);
                Assert.Equal(HttpAuthenticationMethods.Bearer, result.AuthenticationMethod);
            }
        }
    }
}
