using CyveTor.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using CyveTor.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.DocumentTracking;
using PageCache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.BluebeamRevu {
    [Plugin]
    public class PluginRegistrator {
        public PluginRegistrator(IServiceRegistry serviceRegistry) {
            serviceRegistry.RegisterInstance<IDocumentRetreiver>(new BluebeamRevuRetriever());
        }
    }
}

namespace Plugins.BluebeamRevu
{
    /// <summary>
    /// Results are reused until the window is activated again, so a lookup runs once per
    /// activation.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheUntilWindowActivated)]
    public class BluebeamRevuRetriever : DocumentRetreiverBase
    {
        private readonly Dictionary<int, DateTime> _cachedLastWriteDate = new Dictionary<int, DateTime>();
        private readonly Dictionary<int, ReadOnlyDictionary<string, CacheEntry>> _cachedData = new Dictionary<int, ReadOnlyDictionary<string, CacheEntry>>();

        public BluebeamRevuRetriever()
        {
        }

        protected override bool CheckForProcess(ApplicationInfo application)
        {
            var processName = application.ProcessName;
            if (processName == null)
            {
                return false;
            }

            return processName.IsAnyOfIgnoringCase(new[] { "Revu.exe", "BluebeamRevu.exe" });
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            // The major version selects the folder of the recent-files list, so nothing can be
            // resolved without it.
            if (!application.ProductMajorPart.HasValue)
            {
                return null;
            }

            try
            {
                var fileNameWithoutExtension = ExtractFileNameFromTitle(application.WindowTitle);
                if (fileNameWithoutExtension == null)
                {
                    return null;
                }

                LoadRecentFileList(application.ProductMajorPart.Value);
                var tmp = _cachedData.GetValueOrDefault(application.ProductMajorPart.Value);
                // Trailing asterisks are removed before the lookup, so a title name "Plan*" is
                // looked up as "Plan".
                var recentFile = tmp == null ? null : tmp.GetValueOrDefault(fileNameWithoutExtension.TrimEnd('*'));
                if (recentFile == null)
                {
                    ApplicationLog.WriteInfo($"Cannot resolve its invisible parent. This is usually the case with Revu TempX files.\nWindow title: '{fileNameWithoutExtension}'");
                    return null;
                }

                return CreateDocumentInfo(recentFile);
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as no document rather than propagated to the
                // tracker.
                ApplicationLog.WriteError(ex);
                return null;
            }
        }

        private string ExtractFileNameFromTitle(string windowTitle)
        {
            if (string.IsNullOrEmpty(windowTitle))
            {
                return null;
            }
            
            // A leading name is taken, and an optional " - N of M " page suffix and any later " -
            // ..." part are dropped. For example, "Plan A - Bluebeam" gives "Plan A".
            var result = ExtractFileName(@"^\s*(.*?)(?:\s+-\s+\d+ of \d+\s)?(?:\s+-\s+.*)?$", windowTitle);
            if (result == null)
            {
                // This fallback is tried only when the first pattern fails. It takes everything
                // before a single trailing comma.
                result = ExtractFileName(@"^(.*),$", windowTitle);
            }

            return result;
        }

        private void LoadRecentFileList(int majorVersion)
        {
            var recentFilesFile = new FileInfo(GetRecentFilesFileName(majorVersion));
            if (!recentFilesFile.Exists)
            {
                if (!_cachedData.ContainsKey(majorVersion))
                {
                    // for cacheing purposes
                    ApplicationLog.WriteError($@"Recent files list {recentFilesFile.FullName} does not exist.");
                    // An empty map is stored so the missing-list error is logged once per version
                    // rather than on every call. Lookups then find nothing until the file appears.
                    _cachedData.Add(majorVersion, ReadOnlyDictionary<string, CacheEntry>.Empty);
                }

                return;
            }

            // cache
            if (_cachedData.GetValueOrDefault(majorVersion) != null
                && recentFilesFile.LastWriteTimeUtc == _cachedLastWriteDate.GetValueOrDefault(majorVersion))
            {
                return;
            }

            // Entries are keyed by file name without extension. When several entries share a name,
            // only the most recently accessed is kept, so a title matching files in two folders
            // resolves to the latest one.
            _cachedData[majorVersion] = ParseRecentFilesFile(recentFilesFile)
                .Select(f => new { FileNameWithoutExtension = Path.GetFileNameWithoutExtension(f.FileName), RecentFile = f })
                .GroupBy(f => f.FileNameWithoutExtension)
                .Select(g => g.OrderByDescending(f => f.RecentFile.LastAccessTime).First())
                .ToReadOnlyDictionary(f => f.FileNameWithoutExtension, f => f.RecentFile);

            _cachedLastWriteDate[majorVersion] = recentFilesFile.LastWriteTimeUtc;
        }

        private CacheEntry[] ParseRecentFilesFile(FileInfo recentFilesFile)
        {
            CacheEntry[] recentFileList;
            try
            {
                using (var fileStream = recentFilesFile.OpenRead())
                {
                   using (var reader = new BinaryReader(fileStream, Encoding.UTF8))
                   {
                       recentFileList = CacheIndexReader.ReadEntries(reader);
                   }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($@"Cannot parse recent files file: {recentFilesFile.FullName}", ex);
                // A parse failure gives an empty list, which is cached with the file's write time.
                // It is not retried until the file is written again.
                return new CacheEntry[0];
            }

            return recentFileList;
        }
      
        private DocumentInfo CreateDocumentInfo(CacheEntry recentFile)
        {
            return new DocumentInfo
            {
                DocumentGroupName = recentFile.FileName,
                DocumentName = Path.Combine(recentFile.Path, recentFile.FileName),
                DocumentType = DocumentTypes.File
            };
        }

        private string GetRecentFilesFileName(int majorVersion)
        {
            // For example, version 20 gives "%AppData%\Bluebeam Software\REVU 20\Recent
            // Files.brv".
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), $@"Bluebeam Software\REVU {majorVersion}"), @"Recent Files.brv");
        }

        private static string ExtractFileName(string pattern, string windowTitle)
        {
            Match match;
            try
            {
                match = Regex.Match(windowTitle, pattern);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return null;
            }
            
            if (!match.Success)
            {
                return match.Groups.Count >= 2 ? null : null;
            }

            // This returns the first capture group, trimmed, or null when the pattern has no
            // groups.
            return match.Groups.OfType<Group>().Skip(1).Select(g => g.ToString().Trim()).FirstOrDefault();
        }   
    }
}
