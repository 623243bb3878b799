using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CyveTor.Client.Screenshots.Storage;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Storage;
using CyveTor.Client.Synchronization;
using CyveTor.Client.TagCombinations;
using CyveTor.Storage;
using Oblatix.CyveTor.Common.IoC;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.TimelineEntities;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Backend.Tests.Client
{
    /// <summary>
    /// The client services as AddClientServices adds them, started and stopped by the controller.
    /// </summary>
    public class ClientServicesTests
    {
        private const string Key = "apps-1";
        private static readonly CancellationToken Ct = CancellationToken.None;

        internal static Task<TestStorage> CreateStorageAsync()
        {
            return TestStorage.CreateAsync(register: b =>
            {
                b.Register(c => new AutofacServiceLocator(c.Resolve<ILifetimeScope>())).As<IServiceLocator>();
                b.RegisterModule<CommonModule>();
                b.RegisterModule<ClientStorageModule>();
                b.RegisterModule<SynchronizationModule>();
                b.RegisterModule<ScreenshotStorageModule>();
                b.RegisterModule<ClientStorageServerCommunicationModule>();
            });
        }

        private static async Task<Timeline> CreateDeviceTimelineAsync(TestStorage storage)
        {
            var environmentId = (await storage.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(Ct)).EnvironmentId;
            var environment = new SystemEnvironment { EnvironmentId = environmentId, DeviceName = "This" };
            var service = storage.Resolve<ITimelineService>();
            var timeline = await service.CreateTimelineAsync(CreateTimeline.ClientMaster(Key, 1, "Apps", ChangeLogSchemas.Application, null, environment), Ct);
            var values = new EntityValues(new[] { new KeyValuePair<string, object>("key", "Office"), new KeyValuePair<string, object>("name", "Office") });
            return await service.AddChangesAsync(timeline, new[] { Change.CreateNew(RandomSequence.CreateNew(), EntityTypes.Folder, 1, values) }, null, environment, true, Ct);
        }

        internal static async Task SetServerAsync(GlobalAppSettings settings, SettingsServer server)
        {
            using (var updater = await settings.GetUpdaterAsync())
            {
                updater.Update("server", server);
                await updater.CommitAsync();
            }
        }

        private static async Task WaitUntilAsync(Func<Task<bool>> condition)
        {
            for (var i = 0; i < 150 && !await condition(); i++)
                await Task.Delay(100);
            Assert.True(await condition());
        }

        private static StartupServiceController CreateController(TestStorage storage)
        {
            return new StartupServiceController(new StartupServiceRegistry().AddClientServices(), storage.Resolve<IServiceLocator>());
        }

        [Fact]
        public async Task DeviceTimeline_IsReplicaWhileThePrimaryServerIncludesIt()
        {
            using (var storage = await CreateStorageAsync())
            {
                await CreateDeviceTimelineAsync(storage);
                var service = storage.Resolve<ITimelineService>();
                await SetServerAsync(storage.AppSettings, new SettingsServer
                {
                    Id = "s1",
                    Url = "http://127.0.0.1:9/",
                    Timelines = new[] { new SettingsServerTimeline { SchemaName = ChangeLogSchemas.Application.Type.Name } }
                });
                var controller = CreateController(storage);

                await controller.StartAllServicesAsync(Ct);
                await WaitUntilAsync(async () => (await service.GetTimelineAsync(Key, Ct)).PrivateChangeLog != null);
                await SetServerAsync(storage.AppSettings, null);
                await WaitUntilAsync(async () => (await service.GetTimelineAsync(Key, Ct)).PrivateChangeLog == null);
                await controller.StopAllServicesAsync(TimeSpan.FromSeconds(10), Ct);
            }
        }

        [Fact]
        public async Task TagCombinationList_IsGoneAfterDelete()
        {
            using (var storage = await CreateStorageAsync())
            {
                var database = storage.Resolve<ITagCombinationListDatabase>();
                await database.SaveTagCombinationListAsync(new TagCombinationList("1", new[] { "Project, Meeting" }, null), Ct);

                await database.DeleteTagCombinationListAsync(Ct);

                Assert.Null(await database.GetTagCombinationListAsync(Ct));
            }
        }

        [Fact]
        public async Task IndexUpdate_FillsTheEntityKeyIndexOfATimelineWithChanges()
        {
            using (var storage = await CreateStorageAsync())
            {
                var timeline = await CreateDeviceTimelineAsync(storage);
                var indexes = storage.Resolve<IChangeLogIndexDatabase>();
                var controller = CreateController(storage);

                await controller.StartAllServicesAsync(Ct);
                await WaitUntilAsync(async () => Equals(
                    (await indexes.GetChangeLogIndexAsync(timeline.PublicChangeLogKey, ChangeLogEntityKeyIndex.Name, Ct))?.LastIndexedChangeId,
                    timeline.GetLastChangeId()));
                await controller.StopAllServicesAsync(TimeSpan.FromSeconds(10), Ct);
            }
        }
    }
}
