using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Storage.ServerCommunication.V3.Resources;

namespace CyveTor.Client.Storage.Synchronization.Screenshots
{
    /// <summary>
    /// Captured screenshots waiting to be published.
    /// </summary>
    public interface ILocalScreenshotSynchronizationDatabase
    {
        Task<LocalScreenshot[]> GetScreenshotsAsync(CancellationToken cancellationToken);

        Task DeleteScreenshotAsync(LocalScreenshot screenshot, CancellationToken cancellationToken);
    }

    public class LocalScreenshot
    {
        public LocalScreenshot(string key, ScreenshotResource screenshot)
        {
            Key = key;
            Screenshot = screenshot;
        }

        public string Key { get; }

        public ScreenshotResource Screenshot { get; }
    }
}
