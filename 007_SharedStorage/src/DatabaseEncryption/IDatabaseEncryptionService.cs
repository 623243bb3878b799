/*
 * Declares setting a new database password, choosing whether the core and reports databases are
 * encrypted, and checking a password asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DatabaseEncryption
{
    public interface IDatabaseEncryptionService
    {
        Task EncryptAsync(string newPassword, bool encryptCoreDatabase, bool encryptReportsDatabase, CancellationToken cancellationToken);

        Task<bool> CheckPasswordAsync(string password, CancellationToken cancellationToken);
    }
}
