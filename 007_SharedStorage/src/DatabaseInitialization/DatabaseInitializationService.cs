/*
 * Runs database initialization as a startup service. When it succeeds, the service stays hosted;
 * otherwise it is disabled for this process. Stopping hands off to the initializer's uninitialize
 * step.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Shared.Storage.DatabaseInitialization
{
    public class DatabaseInitializationService : IStartupService
    {
        private readonly DatabaseInitializer _databaseInitializer;

        public DatabaseInitializationService(DatabaseInitializer databaseInitializer)
        {
            _databaseInitializer = databaseInitializer;
        }

        /// <summary>
        /// In a managing process the timeout is null, so initialization can take as long as it
        /// needs; in any other process it is capped at 30 seconds.
        /// </summary>
        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Slow startup after updates
            var timeout = HostEnvironment.Type == HostEnvironmentType.ManagingProcess 
                              ? (TimeSpan? ) null
                              : TimeSpan.FromSeconds(30);

            var initialized = await _databaseInitializer.InitializeAsync(timeout, cancellationToken)
                                                        .ConfigureAwait(false);

            // A false result disables the service for this process instead of throwing.
            return initialized 
                       ? StartupServiceStartResult.Hosted 
                       : StartupServiceStartResult.DisableForThisProcess;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return _databaseInitializer.UninitializeAsync(cancellationToken: cancellationToken);
        }
    }
}
