/*
 * Startup service that ties the report update controller to the host's start and stop. StartAsync
 * starts updating and reports Started at once, while StopAsync returns the controller's stop task
 * so the host can await shutdown.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Shared.Storage.Reporting
{
	public class ReportUpdateService : IStartupService
	{
		private readonly ReportUpdateController _reportUpdateController;

		public ReportUpdateService(ReportUpdateController reportUpdateController)
		{
			_reportUpdateController = reportUpdateController;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// Called synchronously, so any exception from starting surfaces here instead of
			// through the returned task.
			_reportUpdateController.StartUpdating();
			return Task.FromResult(StartupServiceStartResult.Started);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			return _reportUpdateController.StopUpdatingAsync(cancellationToken);
		}
	}
}
