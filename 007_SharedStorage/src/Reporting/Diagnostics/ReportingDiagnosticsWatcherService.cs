/*
 * Plugs a ReportingDiagnosticsWatcher into the startup-service lifecycle, forwarding start and
 * stop to it synchronously and returning already completed tasks.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Shared.Storage.Reporting.Diagnostics
{
    public class ReportingDiagnosticsWatcherService : IStartupService
    {
        private readonly ReportingDiagnosticsWatcher _reportingDiagnosticsWatcher;

        public ReportingDiagnosticsWatcherService(ReportingDiagnosticsWatcher reportingDiagnosticsWatcher)
        {
            _reportingDiagnosticsWatcher = reportingDiagnosticsWatcher;
        }

        /// <summary>
        /// Reports an immediate start because Start has returned by then; the cancellation token is
        /// not consulted.
        /// </summary>
        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _reportingDiagnosticsWatcher.Start();
            return Task.FromResult(StartupServiceStartResult.StartedImmediately);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _reportingDiagnosticsWatcher.Stop();
            // A completed Task<bool> satisfies the Task return type.
            return Task.FromResult(true);
        }
    }
}
