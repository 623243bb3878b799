/*
 * Stores server users: query with a UserDatabaseQuery into an array, save one and receive a
 * ServerUser back, or delete by id with no result.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;

namespace Shared.Storage.Users
{
    public interface IUserDatabase
    {
        Task<ServerUser[]> GetAsync(
            UserDatabaseQuery query,
            CancellationToken cancellationToken);

        Task<ServerUser> SaveAsync(
            ServerUser user,
            CancellationToken cancellationToken);

        Task DeleteAsync(
            int userId,
            CancellationToken cancellationToken);
    }
}
