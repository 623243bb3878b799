using System.Linq;
using System.Threading.Tasks;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Common.Servers.ServerTags;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Shared.Plugins;
using Xunit;

namespace Backend.Tests.Client
{
    public class ServerTagsTests
    {
        private static async Task<TestStorage> LoadServerTagsPluginAsync(string serverUrl)
        {
            var storage = await ClientServicesTests.CreateStorageAsync();
            await ClientServicesTests.SetServerAsync(storage.AppSettings, new SettingsServer { Id = "s1", Url = serverUrl });
            new PluginLoader(storage.Container).LoadPlugins(new[] { typeof(ServerTagsPlugin).Assembly });
            storage.Resolve<TagSourceService>().Initialize();
            return storage;
        }

        [Fact]
        public async Task Instance_FollowsThePrimaryServer()
        {
            using (var storage = await LoadServerTagsPluginAsync("http://127.0.0.1:9/"))
            {
                var tagSourceService = storage.Resolve<TagSourceService>();

                Assert.Equal("http://127.0.0.1:9/", tagSourceService.GetTagSourceInstances().Single().Name);

                await ClientServicesTests.SetServerAsync(storage.AppSettings, null);

                Assert.Empty(tagSourceService.GetTagSourceInstances());
            }
        }

        [Fact]
        public async Task Update_FetchesTheServerTagCombinationsIntoTheCache()
        {
            string url = null;
            using (var server = new LoopbackServer((request, response) => request.Url.AbsolutePath == "/tagsource"
                       ? "{\"TagCombinations\":[\"Project, Meeting\"],\"ETag\":\"e1\"}"
                       : "{\"Links\":[{\"Rel\":\"cyvetor/tagsource\",\"Href\":\"" + url + "tagsource\"}]}"))
            {
                url = server.Url;
                using (var storage = await LoadServerTagsPluginAsync(url))
                {
                    var tagSourceService = storage.Resolve<TagSourceService>();
                    var instance = tagSourceService.GetTagSourceInstances().Single();

                    tagSourceService.UpdateTagSourceInstance(instance.Id);

                    var cache = storage.Resolve<ITagSourceCache>();
                    Assert.Equal(new[] { "Project", "Meeting" }, cache.GetItems(instance.Id).Single().Tags);
                    Assert.Equal("e1", cache.GetETag(instance.Id));
                }
            }
        }
    }
}
