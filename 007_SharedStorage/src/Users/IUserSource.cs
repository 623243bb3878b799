/*
 * Describes a user by type, key and name, and fetches the user's details asynchronously under a
 * timeout and cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Users
{
    public interface IUserSource
    {
        string UserType { get; }

        string UserKey { get; }

        string Username { get; }

        Task<UserDetails> GetUserDetailsAsync(
            TimeSpan timeout,
            CancellationToken cancellationToken);
    }
}
