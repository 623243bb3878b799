using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Shared.StartupServices
{
    public interface IStartupService
    {
        Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
    }
}
