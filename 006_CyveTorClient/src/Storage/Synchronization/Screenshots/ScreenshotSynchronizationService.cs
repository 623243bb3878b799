using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Client.Storage.Synchronization.Screenshots
{
    public class ScreenshotSynchronizationService
    {
        /// <summary>
        /// Publishes the waiting screenshots oldest first; each one is deleted locally once the
        /// server has it. Stops between screenshots when continueSync says so.
        /// </summary>
        public async Task SynchronizeAsync(
            IRemoteScreenshotSynchronizationDatabase remote,
            ILocalScreenshotSynchronizationDatabase local,
            DeviceScreenshotSynchronizationStateHandler stateHandler,
            Func<bool> continueSync,
            Action<int> progress,
            CancellationToken cancellationToken)
        {
            var environmentId = await stateHandler.GetEnvironmentIdAsync(cancellationToken).ConfigureAwait(false);
            var screenshots = await local.GetScreenshotsAsync(cancellationToken).ConfigureAwait(false);

            for (var i = 0; i < screenshots.Length; i++)
            {
                if (!continueSync())
                    return;

                await remote.SendScreenshotAsync(environmentId, screenshots[i].Screenshot, cancellationToken).ConfigureAwait(false);
                await local.DeleteScreenshotAsync(screenshots[i], cancellationToken).ConfigureAwait(false);
                progress(100 * (i + 1) / screenshots.Length);
            }
        }
    }
}
