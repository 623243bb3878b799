using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Backend.Tests.Client;
using CyveTor.Client;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Storage.Synchronization;
using CyveTor.Client.Synchronization;
using CyveTor.Server;
using CyveTor.Storage;
using Microsoft.AspNetCore.Builder;
using Oblatix.CyveTor.Common.Servers.Web;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Backend.Tests.Sync
{
    /// <summary>
    /// TimelineSynchronizationService with the real local and web-remote databases against the
    /// server replacement, started here on a free loopback port. The licence check in front of it
    /// (ServerSynchronizationService) never passes, so the runs begin behind it.
    /// </summary>
    public class TimelineSynchronizationTests : IAsyncLifetime
    {
        private const string Key = "apps-1";
        private static readonly CancellationToken Ct = CancellationToken.None;
        private static readonly SettingsServerTimeline ServerTimeline = new SettingsServerTimeline { SchemaName = ChangeLogSchemas.Application.Type.Name };

        private WebApplication _server;
        private string _url;

        /// <summary>
        /// The server replacement on a free loopback port, where alice signs in with "secret".
        /// </summary>
        internal static async Task<(WebApplication Server, string Url)> StartServerAsync(params string[] settings)
        {
            var server = ServerApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--Users:alice=secret", "--Logging:LogLevel:Default=Warning" }.Concat(settings).ToArray());
            await server.StartAsync();
            return (server, server.Urls.Single() + "/");
        }

        public async Task InitializeAsync()
        {
            (_server, _url) = await StartServerAsync();
        }

        public async Task DisposeAsync()
        {
            await _server.DisposeAsync();
        }

        private async Task<SettingsServer> SignInAsync(TestStorage storage, SettingsServerType serverType)
        {
            var result = (OAuthHttpAuthenticationResult)await storage.Resolve<TestServerConnection>().TestAsync(_url, "alice", "secret", Ct);
            return new SettingsServer { Id = "s1", Url = _url, ServerType = serverType, AuthenticationToken = result.Token, Timelines = new[] { ServerTimeline } };
        }

        private static async Task<SystemEnvironment> GetEnvironmentAsync(TestStorage storage)
        {
            return new SystemEnvironment { EnvironmentId = (await storage.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(Ct)).EnvironmentId, DeviceName = "This" };
        }

        private static EntityValues Folder(int entityId)
        {
            return new EntityValues(new[] { new KeyValuePair<string, object>("key", "F" + entityId), new KeyValuePair<string, object>("name", "F" + entityId) });
        }

        private static async Task<Timeline> AddFolderAsync(TestStorage storage, int entityId, bool isHome)
        {
            var timeline = await storage.Resolve<ITimelineService>().GetTimelineAsync(Key, Ct);
            var changeId = timeline.GetLastChangeId()?.Next() ?? RandomSequence.CreateNew();
            return await storage.Resolve<ITimelineService>().AddChangesAsync(timeline, new[] { Change.CreateNew(changeId, EntityTypes.Folder, entityId, Folder(entityId)) }, null, await GetEnvironmentAsync(storage), isHome, Ct);
        }

        /// <summary>
        /// A storage with this device's master timeline holding one change, published by a first
        /// run as ServerSynchronizationService would start it for a replication server.
        /// </summary>
        private async Task<(TestStorage Storage, SettingsServer Server, Timeline Timeline)> PublishMasterAsync()
        {
            var storage = await ClientServicesTests.CreateStorageAsync();
            await storage.Resolve<ITimelineService>().CreateTimelineAsync(CreateTimeline.ClientMaster(Key, 1, "Apps", ChangeLogSchemas.Application, null, await GetEnvironmentAsync(storage)), Ct);
            var timeline = await AddFolderAsync(storage, 1, true);
            var server = await SignInAsync(storage, SettingsServerType.Replication);
            await SynchronizeAsync(storage, server);
            return (storage, server, timeline);
        }

        /// <summary>
        /// One timeline's run as ServerSynchronizationService starts it for the server.
        /// </summary>
        private static Task SynchronizeAsync(TestStorage storage, SettingsServer server)
        {
            var factory = storage.Resolve<TimelineSynchronizationFactory>();
            return storage.Resolve<TimelineSynchronizationService>().SynchronizeAsync(
                factory.CreateRemote(server, ServerTimeline), factory.CreateLocal(ServerTimeline), factory.CreateHandler(server, ServerTimeline),
                server.ServerType == SettingsServerType.Replication ? TimelineSynchronizationDirection.LocalToRemote : TimelineSynchronizationDirection.RemoteToLocal,
                1000, false, null, () => true, p => { }, Ct);
        }

        [Fact]
        public async Task MasterTimeline_IsPublishedAndItsNewChangesPushed()
        {
            var (storage, server, timeline) = await PublishMasterAsync();
            using (storage)
            {
                var remote = storage.Resolve<TimelineSynchronizationFactory>().CreateRemote(server, ServerTimeline);
                var published = await remote.GetTimelineStateAsync(Key, Ct);
                Assert.Equal("Apps", published.TimelineName);
                Assert.Equal(timeline.GetLastChangeId(), published.LastPublicChangeId);

                timeline = await AddFolderAsync(storage, 2, true);
                await SynchronizeAsync(storage, server);

                Assert.Equal(timeline.GetLastChangeId(), (await remote.GetTimelineStateAsync(Key, Ct)).LastPublicChangeId);
            }
        }

        [Fact]
        public async Task DeviceTimeline_TurnedReplica_PullsAChangeAddedOnTheServerAndPushesItsOwn()
        {
            var (storage, _, _) = await PublishMasterAsync();
            using (storage)
            {
                var server = await SignInAsync(storage, SettingsServerType.Primary);
                await ClientServicesTests.SetServerAsync(storage.AppSettings, server);
                await storage.Resolve<TimelineMasterAndReplicaChanger>().CheckTimelinesAsync(Ct);
                // Another client adds a change on the server; one more on the same last change is refused.
                var remote = storage.Resolve<TimelineSynchronizationFactory>().CreateRemote(server, ServerTimeline);
                var state = await remote.GetTimelineStateAsync(Key, Ct);
                var change = Change.CreateNew(state.LastPublicChangeId.Next(), EntityTypes.Folder, 2, Folder(2));
                await remote.AddPublicChangesAsync(Key, state.SchemaType, state.HomeEnvironment.EnvironmentId, state.LastPublicChangeId, new[] { change }, null, Ct);
                var error = await Assert.ThrowsAsync<HttpStatusCodeException>(() =>
                    remote.AddPublicChangesAsync(Key, state.SchemaType, state.HomeEnvironment.EnvironmentId, state.LastPublicChangeId, new[] { change }, null, Ct));
                Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
                await AddFolderAsync(storage, 3, false);

                await SynchronizeAsync(storage, server);

                var localState = await storage.Resolve<ILocalTimelineSynchronizationDatabase>().GetTimelineStateAsync(Key, Ct);
                Assert.Equal((await remote.GetTimelineStateAsync(Key, Ct)).LastPublicChangeId, localState.LastPublicChangeId);
                Assert.Equal(0, localState.PrivateChangeCount);
                Assert.Equal(new[] { "F1", "F2", "F3" }, (await storage.Resolve<ITimelineService>().GetNewChangesAsync(Key, null, 1000, Ct)).Changes.Select(c => c.NewValues.GetValue<string>("name")));
            }
        }

        [Fact]
        public async Task Synchronization_WithAnUnknownToken_FailsUnauthorized()
        {
            var (storage, server, _) = await PublishMasterAsync();
            using (storage)
            {
                server.AuthenticationToken = "unknown";

                var error = await Assert.ThrowsAsync<HttpStatusCodeException>(() => SynchronizeAsync(storage, server));
                Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
            }
        }
    }
}
