using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Backend.Tests.Sync;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Common.Servers.ServerTags;
using Oblatix.CyveTor.Common.Servers.Web;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Shared.Plugins;
using Xunit;

namespace Backend.Tests.Client
{
    /// <summary>
    /// The server tags plug-in loaded and the tag sources started as the client start does, against
    /// the server replacement.
    /// </summary>
    public class ServerTagsTests
    {
        private static async Task<TestStorage> LoadServerTagsPluginAsync(string serverUrl)
        {
            var storage = await ClientServicesTests.CreateStorageAsync();
            var token = ((OAuthHttpAuthenticationResult)await storage.Resolve<TestServerConnection>().TestAsync(serverUrl, "alice", "secret", CancellationToken.None)).Token;
            await ClientServicesTests.SetServerAsync(storage.AppSettings, new SettingsServer { Id = "s1", Url = serverUrl, AuthenticationToken = token });
            new PluginLoader(storage.Container).LoadPlugins(new[] { typeof(ServerTagsPlugin).Assembly });
            storage.Resolve<TagSourceService>().Initialize();
            return storage;
        }

        [Fact]
        public async Task Instance_FollowsThePrimaryServer()
        {
            var (server, url) = await TimelineSynchronizationTests.StartServerAsync();
            await using (server)
            using (var storage = await LoadServerTagsPluginAsync(url))
            {
                var tagSourceService = storage.Resolve<TagSourceService>();

                Assert.Equal(url, tagSourceService.GetTagSourceInstances().Single().Name);

                await ClientServicesTests.SetServerAsync(storage.AppSettings, new SettingsServer { Id = "s2", Url = url });

                Assert.Equal("s2", ((ServerTagSourceSettings)tagSourceService.GetTagSourceInstances().Single().Settings).ServerId);

                await ClientServicesTests.SetServerAsync(storage.AppSettings, null);

                Assert.Empty(tagSourceService.GetTagSourceInstances());
            }
        }

        [Fact]
        public async Task Update_FetchesTheServerTagCombinationsIntoTheCacheAndRecordsARefusedSignIn()
        {
            var (server, url) = await TimelineSynchronizationTests.StartServerAsync("--TagCombinations:0=Project A, Meeting");
            await using (server)
            using (var storage = await LoadServerTagsPluginAsync(url))
            {
                var tagSourceService = storage.Resolve<TagSourceService>();
                var cache = storage.Resolve<ITagSourceCache>();
                var instanceId = tagSourceService.GetTagSourceInstances().Single().Id;

                for (var i = 0; i < 100 && tagSourceService.GetTagSourceInstances().Single().LastSuccessUpdateTime == null; i++)
                    await Task.Delay(100);

                Assert.Equal(new[] { "Project A", "Meeting" }, cache.GetItems(instanceId).Single().Tags);

                await ClientServicesTests.SetServerAsync(storage.AppSettings, new SettingsServer { Id = "s1", Url = url, AuthenticationToken = "unknown" });

                Assert.Throws<AggregateException>(() => tagSourceService.UpdateTagSourceInstance(instanceId));
                Assert.Contains("401 (Unauthorized)", tagSourceService.GetTagSourceInstances().Single().LastUpdateError);
                Assert.Equal(new[] { "Project A", "Meeting" }, cache.GetItems(instanceId).Single().Tags);
            }
        }
    }
}
