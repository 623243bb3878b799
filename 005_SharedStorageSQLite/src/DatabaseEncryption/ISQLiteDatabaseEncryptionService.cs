using Shared.Storage.DatabaseEncryption;

namespace Shared.Storage.SQLite.DatabaseEncryption
{
    /// <summary>
    /// The platform's encryption of the SQLite databases, found by RegisterSQLiteStorage.
    /// </summary>
    public interface ISQLiteDatabaseEncryptionService : IDatabaseEncryptionService
    {
    }
}
