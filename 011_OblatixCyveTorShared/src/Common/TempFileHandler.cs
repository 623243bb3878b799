using System.IO;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Common
{
    /// <summary>
    /// Names files in the application's temp folder.
    /// </summary>
    public class TempFileHandler
    {
        private readonly GlobalAppSettings _appSettings;

        public TempFileHandler(GlobalAppSettings appSettings)
        {
            _appSettings = appSettings;
        }

        /// <summary>
        /// The temp folder path for the file name of the given path (a folder part is dropped).
        /// </summary>
        public string GetFullPath(string fileName)
        {
            return Path.Combine(_appSettings.GetSnapshot().TempDir(), Path.GetFileName(fileName));
        }

        public void EnsureTempDirectoryExists() => Directory.CreateDirectory(_appSettings.GetSnapshot().TempDir());
    }
}
