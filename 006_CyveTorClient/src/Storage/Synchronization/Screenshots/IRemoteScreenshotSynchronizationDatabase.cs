using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Storage.ServerCommunication.V3.Resources;

namespace CyveTor.Client.Storage.Synchronization.Screenshots
{
    public interface IRemoteScreenshotSynchronizationDatabase
    {
        Task SendScreenshotAsync(string environmentId, ScreenshotResource screenshot, CancellationToken cancellationToken);
    }
}
