/*
 * Gets, saves and deletes UserSettings by owner id, with GetAsync yielding a single UserSettings
 * and DeleteAsync returning an int.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;

namespace Shared.Storage.Users
{
    public interface IUserSettingsDatabase
    {
        Task<UserSettings> GetAsync(
            int ownerId,
            CancellationToken cancellationToken);

        Task<UserSettings> SaveAsync(
            UserSettings userSettings,
            CancellationToken cancellationToken);

        Task<int> DeleteAsync(
            int ownerId,
            CancellationToken cancellationToken);
    }
}
