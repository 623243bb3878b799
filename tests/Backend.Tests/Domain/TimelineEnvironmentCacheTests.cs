using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Timelines.Diagnostics;
using Xunit;

namespace Backend.Tests.Domain
{
    public class TimelineEnvironmentCacheTests
    {
        [Fact]
        public async Task SavedEnvironment_ReachesLoadedCacheWithoutReload()
        {
            var ct = CancellationToken.None;
            using (var storage = await TestStorage.CreateAsync())
            {
                var cache = storage.Resolve<TimelineEnvironmentCache>();
                Assert.Empty(await cache.RefreshCacheIfStaleAsync(TimeSpan.Zero, ct));

                var environments = storage.Resolve<TimelineEnvironmentDatabase>();
                await environments.CreateOrUpdateSystemEnvironmentAsync(new SystemEnvironment { EnvironmentId = "e1", DeviceName = "PC" }, ct);
                await environments.CreateOrUpdateSystemEnvironmentAsync(new SystemEnvironment { EnvironmentId = "e1", DeviceName = "Laptop" }, ct);

                Assert.Equal("Laptop", cache.Get("e1").GetDisplayName());
                // The list is fresh, so it is served from the cache.
                Assert.Same(cache.Get("e1"), (await cache.RefreshCacheIfStaleAsync(TimeSpan.FromHours(1), ct)).Single());

                await environments.DeleteAsync("e1", ct);
                Assert.Null(cache.Get("e1"));
            }
        }
    }
}
