using System.Threading;
using System.Threading.Tasks;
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
            string url = null;
            using (var server = new LoopbackServer((request, response) =>
                   {
                       if (request.HttpMethod == "POST")
                       {
                           response.StatusCode = 400;
                           return "{\"Error\":\"invalid_grant\"}";
                       }

                       response.StatusCode = 401;
                       response.AddHeader("WWW-Authenticate", "Bearer");
                       return "{\"Links\":[{\"Rel\":\"cyvetor/token\",\"Href\":\"" + url + "token\"}]}";
                   }))
            {
                url = server.Url;
                using (var storage = await ClientServicesTests.CreateStorageAsync())
                {
                    var result = await storage.Resolve<TestServerConnection>().TestAsync(url, "user", "wrong", CancellationToken.None);

                    Assert.Equal(HttpAuthenticationStatus.InvalidCredentials, result.Status);
                    Assert.Equal(HttpAuthenticationMethods.Bearer, result.AuthenticationMethod);
                }
            }
        }
    }
}
