/*
 * Picks the action from the parsed command: only "Migrate" is accepted, and it adds its startup
 * services to the shared registry before the startup controller starts everything. The start
 * result becomes a process exit code of 0 or 1. Once a start has begun, all services are stopped
 * afterwards, even if the start threw.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.CommandLineParsing;
using CyveTor.Client.Win.Migrator.Commands.Migrate;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;

namespace CyveTor.Client.Win.Migrator
{
    public class ApplicationController
    {
        private readonly StartupServiceController _startupServiceController;
        private readonly CommandLineParserResult _commandLineParserResult;
        private readonly IStartupServiceRegistry _startupServiceRegistry;

        public ApplicationController(
            StartupServiceController startupServiceController,
            CommandLineParserResult commandLineParserResult,
            IStartupServiceRegistry startupServiceRegistry)
        {
            _startupServiceController = startupServiceController;
            _commandLineParserResult = commandLineParserResult;
            _startupServiceRegistry = startupServiceRegistry;
        }

        public async Task<int> RunAsync(CancellationToken cancellationToken)
        {
            // Matching ignores case, so "migrate" also qualifies; registration must happen before
            // StartAllServicesAsync so these services are among those started.
            if (_commandLineParserResult.Command.EqualsIgnoringCase("Migrate"))
                MigrateCommandStartupServiceRegistryExtensions.AddMigrateCommandStartupServices(_startupServiceRegistry);
            else
            {
                // Returning here, before the try block, means nothing is started and so nothing is
                // stopped.
                MigratorConsoleWriter.Write(new ConsoleEntry.Error($"Unknown command '{_commandLineParserResult.Command}'"));
                return 1;
            }

            try
            {
                var startResult = await _startupServiceController.StartAllServicesAsync(cancellationToken).ConfigureAwait(false);
                // Only Success maps to 0; every other result gives 1, while an exception from
                // starting propagates after the finally block runs.
                return startResult == StartupServiceStartResult.Success ? 0 : 1;
            }
            finally
            {
                try
                {
                    // Stopping is bounded at five seconds and receives the same cancellation token
                    // that was used for starting.
                    await _startupServiceController.StopAllServicesAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e2)
                {
                    // Stop failures are only written to the console, so they neither change the
                    // exit code nor replace an exception thrown while starting.
                    MigratorConsoleWriter.Write(new ConsoleEntry.Error(e2.ToString()));
                }
            }
        }
    }
}
