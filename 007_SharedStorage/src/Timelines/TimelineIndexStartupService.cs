using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.StartupServices;
using Shared.Storage.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Runs the change log index update scheduler while the process runs.
    /// </summary>
    public class TimelineIndexStartupService : IStartupService
    {
        private readonly ChangeLogIndexUpdateScheduler _changeLogIndexUpdateScheduler;

        public TimelineIndexStartupService(ChangeLogIndexUpdateScheduler changeLogIndexUpdateScheduler)
        {
            _changeLogIndexUpdateScheduler = changeLogIndexUpdateScheduler;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _changeLogIndexUpdateScheduler.Start();
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return _changeLogIndexUpdateScheduler.StopAsync();
        }
    }
}
