using Shared.Storage.DatabaseBackup;

namespace Shared.Storage.SQLite.DatabaseBackup
{
    /// <summary>
    /// The platform's backup of the SQLite core database, found by RegisterSQLiteStorage.
    /// </summary>
    public interface ISQLiteDatabaseBackupService : IDatabaseBackupService
    {
    }
}
