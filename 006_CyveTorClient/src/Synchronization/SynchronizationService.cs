/*
 * Adapts the timeline synchronization controller to the shared service start/stop contract. Start
 * and stop are forwarded unchanged. Start reports Started once the controller has only armed its
 * timer, so the first synchronization pass runs later.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Services;
using CyveTor.Client;

namespace CyveTor.Client.Synchronization
{
  public class SynchronizationService : IService
  {
    private readonly TimelineSynchronizationController _timelineSynchronizationController;

    public SynchronizationService(TimelineSynchronizationController timelineSynchronizationController)
    {
      _timelineSynchronizationController = timelineSynchronizationController;
    }

    public async Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
      await _timelineSynchronizationController.StartAsync(cancellationToken);

      // The result is always Started, because an exception from the controller is not caught here.
      return ServiceStartResult.Started;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
      return _timelineSynchronizationController.StopAsync(cancellationToken);
    }
  }
}
