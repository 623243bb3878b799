/*
 * Starts the shared timeline index update service about three seconds after startup, in the
 * background. StartAsync schedules the delayed start and returns ContinueStartup at once, so
 * startup does not wait for it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Client.Storage.Timelines
{
	public class ClientTimelineIndexUpdateStartupService : IStartupService
	{
		private readonly ClientTimelineIndexUpdateService _clientTimelineIndexUpdateService;
		private bool _stopped;

		public ClientTimelineIndexUpdateStartupService(ClientTimelineIndexUpdateService clientTimelineIndexUpdateService)
		{
			_clientTimelineIndexUpdateService = clientTimelineIndexUpdateService;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			Task.Run(async () =>
				{
					using (Profiler.NewTask(nameof(ClientTimelineIndexUpdateStartupService) + ".Start"))
					{
						// The delay ignores the startup token, so the _stopped check below is what
						// prevents a start after StopAsync.
						await Task.Delay(TimeSpan.FromSeconds(3), CancellationToken.None);
						if (!_stopped)
						{
							_clientTimelineIndexUpdateService.Start();
						}
					}
				}, CancellationToken.None)
				.Forget();

			return Task.FromResult(StartupServiceStartResult.ContinueStartup);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			// Set before stopping so that a delayed start still pending skips Start.
			_stopped = true;
			return _clientTimelineIndexUpdateService.StopAsync(cancellationToken);
		}
	}
}
