/*
 * Adds the client's startup services to the registry and returns the same registry, so calls can
 * be chained.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Storage.Timelines;
using CyveTor.Client.Synchronization;
using Shared.Storage.Timelines;

namespace CyveTor.Client.Storage
{
	public static class ClientStartupServiceRegistryExtensions
	{
		public static IStartupServiceRegistry AddClientServices(this IStartupServiceRegistry startupServiceRegistry, bool enableMasterReplicaChanger = true)
		{
			startupServiceRegistry
				.Add<ServerSynchronizationStartupService>()
				.Add<TimelineIndexStartupService>()
				.Add<ClientTimelineIndexUpdateStartupService>()
				.Add<DayStartShiftStartupService>();

			// True by default, so callers must pass false to leave the timeline master and replica
			// change service out.
			if (enableMasterReplicaChanger)
			{
				startupServiceRegistry.Add<TimelineMasterAndReplicaChangeService>();
			}

			return startupServiceRegistry;
		}
	}
}
