/*
 * Ties the replication synchronization scheduler to application startup and shutdown: starting
 * subscribes it to timeline saves and stopping unsubscribes. Both calls finish synchronously and
 * ignore their token. Start always reports success, but a second Start without a Stop throws
 * directly from the call rather than returning a faulted task.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Client.Storage.Synchronization
{
	public class ReplicationServerStartupService : IStartupService
	{
		private readonly ReplicationServerSynchronizationScheduler _replicationServerSynchronizationScheduler;

		public ReplicationServerStartupService(ReplicationServerSynchronizationScheduler replicationServerSynchronizationScheduler)
		{
			_replicationServerSynchronizationScheduler = replicationServerSynchronizationScheduler;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_replicationServerSynchronizationScheduler.Start();

			return Task.FromResult(StartupServiceStartResult.Success);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_replicationServerSynchronizationScheduler.Stop();

			return Task.FromResult(true);
		}
	}
}
