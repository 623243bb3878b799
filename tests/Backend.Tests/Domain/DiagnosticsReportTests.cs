using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Diagnostics;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;
using Shared.Storage.Users;
using Xunit;

namespace Backend.Tests.Domain
{
    public class DiagnosticsReportTests
    {
        [Fact]
        public async Task Report_NamesThisEnvironmentAndTheTimelines()
        {
            var ct = CancellationToken.None;
            using (var storage = await TestStorage.CreateAsync())
            {
                var deviceInfo = await storage.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(ct);
                var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo);
                var timelines = storage.Resolve<ITimelineService>();
                await timelines.CreateTimelineAsync(CreateTimeline.ClientMaster("tags", 1, "Tags", ChangeLogSchemas.Group, new TimelineProperty[0], environment), ct);

                var report = DiagnosticsReport.Create(
                    HostEnvironment.Type, SystemInfo.Current, deviceInfo, Process.GetCurrentProcess(), storage.DataDir,
                    await storage.Resolve<IUserDatabase>().GetAllUsersAsync(ct),
                    await storage.Resolve<TimelineEnvironmentCache>().RefreshCacheIfStaleAsync(TimeSpan.Zero, ct),
                    await timelines.GetTimelinesAsync(ct),
                    await timelines.GetTimelineHistoryAsync(ct),
                    null);

                Assert.False(string.IsNullOrEmpty(deviceInfo.EnvironmentId));
                Assert.Equal(deviceInfo.EnvironmentId, (await storage.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(ct)).EnvironmentId);
                Assert.Equal((deviceInfo.EnvironmentId, Environment.MachineName), (report.System.EnvironmentId, report.System.DeviceSystemName));
                var timeline = report.Timelines.Single();
                Assert.Equal(("tags", deviceInfo.EnvironmentId, "CyveTor/Generic/Group"), (timeline.TimelineKey, timeline.EnvironmentId, timeline.SchemaName));
                Assert.Contains(report.TimelineEnvironments, e => e.EnvironmentId == deviceInfo.EnvironmentId);
                Assert.NotNull(report.System.Process);
            }
        }
    }
}
