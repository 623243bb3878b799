/*
 * Starts the server synchronization scheduler at application startup. At shutdown it stops the
 * scheduler and then runs one last synchronization, waiting for that run to finish. The last run
 * is skipped when the license lacks full features, no server is configured, syncing is paused for
 * that server, or the quickExit setting is true. The server is read once from a settings snapshot
 * and handed to the synchronization through a delegate.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Licensing;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Client.Synchronization
{
    public class ServerSynchronizationStartupService : IStartupService
    {
        private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;
        private readonly ServerSynchronizationService _serverSynchronizationService;
        private readonly GlobalAppSettings _appSettings;

        public ServerSynchronizationStartupService(
            ServerSynchronizationScheduler serverSynchronizationScheduler,
            ServerSynchronizationService serverSynchronizationService,
            GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
            _serverSynchronizationScheduler = serverSynchronizationScheduler;
            _serverSynchronizationService = serverSynchronizationService;
            _appSettings = appSettings;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await _serverSynchronizationScheduler.StartAsync(cancellationToken);

            return StartupServiceStartResult.Completed;
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            // The scheduler is stopped before the settings are read, so the final pass below is
            // the last run this service starts.
            await _serverSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);

            var settings = _appSettings.GetSnapshot();
            var server = settings.GetServer();
            if (!License.Current.SupportsAllFeatures() ||
                server == null ||
                server.IsSyncPaused ||
                settings.Get<bool>("quickExit"))
            {
                return;
            }

            // The delegate is evaluated by the synchronization service. Once shutdown cancellation
            // is requested, it returns null instead of the server captured above.
            await _serverSynchronizationService.SynchronizeAsync(() =>
                cancellationToken.IsCancellationRequested ? null : server).ConfigureAwait(false);

            // Shutdown returns only after the synchronization finishes, unless the token is
            // cancelled first.
            await _serverSynchronizationService
                .WaitForSynchronizationToCompleteAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
