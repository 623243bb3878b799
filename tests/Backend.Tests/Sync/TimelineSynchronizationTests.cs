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
using Newtonsoft.Json;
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

        public async Task InitializeAsync()
        {
            _server = ServerApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--Users:alice=secret", "--Logging:LogLevel:Default=Warning" });
            await _server.StartAsync();
            _url = _server.Urls.Single() + "/";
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

        private static async Task<Timeline> AddFolderAsync(TestStorage storage, int entityId, bool isHome)
        {
            var timeline = await storage.Resolve<ITimelineService>().GetTimelineAsync(Key, Ct);
            var values = new EntityValues(new[] { new KeyValuePair<string, object>("key", "F" + entityId), new KeyValuePair<string, object>("name", "F" + entityId) });
            var changeId = timeline.GetLastChangeId()?.Next() ?? RandomSequence.CreateNew();
            return await storage.Resolve<ITimelineService>().AddChangesAsync(timeline, new[] { Change.CreateNew(changeId, EntityTypes.Folder, entityId, values) }, null, await GetEnvironmentAsync(storage), isHome, Ct);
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
            await SynchronizeMasterAsync(storage, server);
            return (storage, server, timeline);
        }

        private static Task SynchronizeMasterAsync(TestStorage storage, SettingsServer server)
        {
            var factory = storage.Resolve<TimelineSynchronizationFactory>();
            return storage.Resolve<TimelineSynchronizationService>().SynchronizeAsync(
                factory.CreateRemote(server, ServerTimeline), factory.CreateLocal(ServerTimeline), factory.CreateHandler(server, ServerTimeline),
                TimelineSynchronizationDirection.LocalToRemote, 1000, false, null, () => true, p => { }, Ct);
        }

        private static Task SynchronizeReplicaAsync(TestStorage storage, SettingsServer server, TimelineSynchronizationState remoteState = null)
        {
            var factory = storage.Resolve<TimelineSynchronizationFactory>();
            return storage.Resolve<TimelineSynchronizationService>().SynchronizeAsync(
                factory.CreateRemote(server, ServerTimeline), factory.CreateLocal(ServerTimeline), new ReplicaStateHandler(remoteState),
                TimelineSynchronizationDirection.RemoteToLocal, 1000, false, null, () => true, p => { }, Ct);
        }

        private static async Task<string> GetChangesJsonAsync(TestStorage storage)
        {
            return JsonConvert.SerializeObject((await storage.Resolve<ITimelineService>().GetNewChangesAsync(Key, null, 1000, Ct)).Changes);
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
                await SynchronizeMasterAsync(storage, server);

                Assert.Equal(timeline.GetLastChangeId(), (await remote.GetTimelineStateAsync(Key, Ct)).LastPublicChangeId);
            }
        }

        [Fact]
        public async Task SecondStorage_PullsThePublishedTimelineAsReplica()
        {
            var (master, server, _) = await PublishMasterAsync();
            using (master)
            using (var replica = await ClientServicesTests.CreateStorageAsync())
            {
                await SynchronizeReplicaAsync(replica, await SignInAsync(replica, SettingsServerType.Primary));

                var timeline = await replica.Resolve<ITimelineService>().GetTimelineAsync(Key, Ct);
                Assert.NotNull(timeline.PrivateChangeLog);
                Assert.Equal(await GetChangesJsonAsync(master), await GetChangesJsonAsync(replica));
            }
        }

        [Fact]
        public async Task ReplicaChanges_ArePushedAndBecomePublic()
        {
            var (master, _, _) = await PublishMasterAsync();
            using (master)
            using (var replica = await ClientServicesTests.CreateStorageAsync())
            {
                var server = await SignInAsync(replica, SettingsServerType.Primary);
                await SynchronizeReplicaAsync(replica, server);
                var timeline = await AddFolderAsync(replica, 3, false);

                await SynchronizeReplicaAsync(replica, server);

                var remoteState = await replica.Resolve<TimelineSynchronizationFactory>().CreateRemote(server, ServerTimeline).GetTimelineStateAsync(Key, Ct);
                var localState = await replica.Resolve<ILocalTimelineSynchronizationDatabase>().GetTimelineStateAsync(Key, Ct);
                Assert.Equal(timeline.GetLastChangeId().Sequence, remoteState.LastPublicChangeId.Sequence);
                Assert.Equal(remoteState.LastPublicChangeId, localState.LastPublicChangeId);
                Assert.Equal(0, localState.PrivateChangeCount);
            }
        }

        [Fact]
        public async Task ReplicaChanges_OnAStaleLastChangeId_AreRefusedWithConflict()
        {
            var (master, masterServer, _) = await PublishMasterAsync();
            using (master)
            using (var replica = await ClientServicesTests.CreateStorageAsync())
            {
                var server = await SignInAsync(replica, SettingsServerType.Primary);
                await SynchronizeReplicaAsync(replica, server);
                await AddFolderAsync(replica, 3, false);
                var staleState = await replica.Resolve<TimelineSynchronizationFactory>().CreateRemote(server, ServerTimeline).GetTimelineStateAsync(Key, Ct);

                await AddFolderAsync(master, 2, true);
                await SynchronizeMasterAsync(master, masterServer);

                var error = await Assert.ThrowsAsync<HttpStatusCodeException>(() => SynchronizeReplicaAsync(replica, server, staleState));
                Assert.Equal(HttpStatusCode.Conflict, error.StatusCode);
            }
        }

        [Fact]
        public async Task Synchronization_WithAnUnknownToken_FailsUnauthorized()
        {
            var (storage, server, _) = await PublishMasterAsync();
            using (storage)
            {
                server.AuthenticationToken = "unknown";

                var error = await Assert.ThrowsAsync<HttpStatusCodeException>(() => SynchronizeMasterAsync(storage, server));
                Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
            }
        }

        /// <summary>
        /// Pulls the server timeline into a local replica, created on the first run; a given
        /// remote state stands for one read before the server moved on.
        /// </summary>
        private class ReplicaStateHandler : ITimelineSynchronizationStateHandler
        {
            private readonly TimelineSynchronizationState _remoteState;

            public ReplicaStateHandler(TimelineSynchronizationState remoteState)
            {
                _remoteState = remoteState;
            }

            public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, Func<bool> continueSync, CancellationToken cancellationToken)
            {
                var remoteState = _remoteState ?? await remote.GetTimelineStateAsync(Key, cancellationToken);
                var localState = await local.GetTimelineStateAsync(Key, cancellationToken)
                                 ?? await local.CreateTimelineReplicaAsync(Key, remoteState.TimelineName, remoteState.SchemaType, remoteState.HomeEnvironment, null, cancellationToken);
                return new TimelineSynchronizationStates(localState, remoteState);
            }

            public Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken)
            {
                return Task.FromResult(false);
            }
        }
    }
}
