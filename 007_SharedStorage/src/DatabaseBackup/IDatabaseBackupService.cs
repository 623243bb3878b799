/*
 * Declares an asynchronous backup taking target and temporary paths, an overwrite flag and a
 * password.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseBackup
{
    public interface IDatabaseBackupService
    {
        Task BackupAsync(string backupPath, string tempPath, bool overwriteOld, string password, CancellationToken cancellationToken);
    }
}
