using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.Json;

namespace CyveTor.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    /// <summary>
    /// Diagnostic log of the local store writer, one line per entry: time, entry type, entry name
    /// and the entry as JSON. A log that grows past maxSize bytes is moved to a numbered backup;
    /// backupCount backups are kept. The temp folder is not needed by this log.
    /// </summary>
    public class LocalStoreLog
    {
        private readonly string _path;
        private readonly long _maxSize;
        private readonly int _backupCount;
        private readonly object _writeLock = new object();

        public LocalStoreLog(string path, string tempDir, long maxSize, int backupCount)
        {
            _path = path;
            _maxSize = maxSize;
            _backupCount = backupCount;
        }

        public Task AddStartAsync()
        {
            return AddAsync(LogEntryType.Trace, new WriterStarted());
        }

        public Task AddStopAsync()
        {
            return AddAsync(LogEntryType.Trace, new WriterStopped());
        }

        public Task AddAsync(LogEntryType type, object entry)
        {
            var line = $"{DateTimeOffset.Now:o} {type} {entry.GetType().Name} {JsonConvert.SerializeObject(entry, Formatting.None, JsonSettings.Default)}{Environment.NewLine}";
            return Task.Run(() =>
            {
                lock (_writeLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    var file = new FileInfo(_path);
                    if (file.Exists && file.Length + line.Length > _maxSize)
                        MoveToBackup();
                    File.AppendAllText(_path, line);
                }
            });
        }

        private void MoveToBackup()
        {
            for (var i = _backupCount; i > 1; i--)
            {
                if (File.Exists(BackupPath(i - 1)))
                    File.Move(BackupPath(i - 1), BackupPath(i), true);
            }

            if (_backupCount > 0)
                File.Move(_path, BackupPath(1), true);
            else
                File.Delete(_path);
        }

        private string BackupPath(int index)
        {
            return Path.ChangeExtension(_path, index + Path.GetExtension(_path));
        }
    }
}
