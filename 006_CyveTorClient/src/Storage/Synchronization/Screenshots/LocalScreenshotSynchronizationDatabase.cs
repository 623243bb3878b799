using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Storage.ServerCommunication.V3.Resources;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;

namespace CyveTor.Client.Storage.Synchronization.Screenshots
{
    /// <summary>
    /// Each captured screenshot waits as one JSON file in the Screenshots folder of the data
    /// folder, oldest name first.
    /// </summary>
    public class LocalScreenshotSynchronizationDatabase : ILocalScreenshotSynchronizationDatabase
    {
        private readonly GlobalAppSettings _appSettings;

        public LocalScreenshotSynchronizationDatabase(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        public async Task<LocalScreenshot[]> GetScreenshotsAsync(CancellationToken cancellationToken)
        {
            var folder = Path.Combine(_appSettings.GetSnapshot().DataDir(), "Screenshots");
            if (!Directory.Exists(folder))
                return new LocalScreenshot[0];

            var screenshots = Directory.GetFiles(folder, "*.json").OrderBy(f => f).Select(f =>
                new LocalScreenshot(f, JsonConvert.DeserializeObject<ScreenshotResource>(File.ReadAllText(f), ServerHttpSettings.SerializerSettings)));
            return screenshots.ToArray();
        }

        public Task DeleteScreenshotAsync(LocalScreenshot screenshot, CancellationToken cancellationToken)
        {
            File.Delete(screenshot.Key);
            return Task.CompletedTask;
        }
    }
}
