using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client;
using CyveTor.Client.Licensing;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Shared;
using Xunit;

namespace Backend.Tests.Client
{
    public class SynchronizationLicenceTests
    {
        [Fact]
        public async Task Scheduler_DoesNotSynchronizeWithoutLicence()
        {
            var server = new SettingsServer { Id = "s1", Url = "http://127.0.0.1:9/", Timelines = new[] { new SettingsServerTimeline { SchemaName = "CyveTor/Generic/Group" } } };
            var settings = new GlobalAppSettings(new DynamicSettings().Update("server", server));
            var service = new ServerSynchronizationService(null, null, null, null);
            var statuses = new List<SynchronizationStatusChanged>();
            service.Observe().Subscribe(statuses.Add);
            var scheduler = new ServerSynchronizationScheduler(settings, service, License.Changes);

            await scheduler.StartAsync(CancellationToken.None);
            scheduler.Schedule("s1", TimeSpan.Zero);
            await Task.Delay(TimeSpan.FromSeconds(2));
            await scheduler.StopAsync(CancellationToken.None);

            Assert.Empty(statuses);
        }
    }
}
