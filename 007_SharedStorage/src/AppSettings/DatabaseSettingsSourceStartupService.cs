/*
 * Loads the database settings once at startup and only then registers that source with the global
 * app settings.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Shared.Storage.AppSettings
{
    public class DatabaseSettingsSourceStartupService : IStartupService
    {
        private readonly GlobalAppSettings _appSettings;
        private readonly DatabaseSettingsSource _databaseSettingsSource;

        public DatabaseSettingsSourceStartupService(GlobalAppSettings appSettings, DatabaseSettingsSource databaseSettingsSource)
        {
            _appSettings = appSettings;
            _databaseSettingsSource = databaseSettingsSource;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Refreshing before AddSource means the global settings never receive the empty
            // default. If the refresh throws or is cancelled, the source is never added.
            await _databaseSettingsSource.RefreshAsync(cancellationToken).ConfigureAwait(false);
            _appSettings.AddSource(_databaseSettingsSource);
            return StartupServiceStartResult.Ok;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Stopping does nothing, and the source stays registered with the app settings.
            return Task.FromResult(0);
        }
    }
}
