using System;
using System.Threading.Tasks;
using System.Threading;


namespace Shared.Storage.Users
{
	/// <summary>
	/// Extensions for IUserDatabase.
	/// </summary>
	public static class IUserDatabaseExtensions
	{
		#region Extension methods

		/// <summary>
		/// Asynchronously gets all users.
		/// </summary>
		/// <param name="userDatabase">User database</param>
		/// <param name="cancellationToken">Cancellation token</param>
		public static async Task<ServerUser[]> GetAllUsersAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken)
		{
			// Accounts marked as deleted are left out, so the result can be shorter than the
			// stored total.
			return await userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted, cancellationToken).ConfigureAwait(false);
		}


		/// <summary>
		/// Asynchronously gets users with specified IDs.
		/// </summary>
		/// <param name="userDatabase">User database</param>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <param name="userIds">User IDs</param>
		public static async Task<ServerUser[]> GetUsersAsync(this IUserDatabase userDatabase, CancellationToken cancellationToken, params int[] userIds)
		{
			// The id filter is added on top of the not-deleted filter, so a deleted account's id
			// yields no entry. Ids with no account are not reported.
			return await userDatabase.GetAsync(UserDatabaseQuery.AllNotMarkedAsDeleted.WithUserIds(userIds), cancellationToken).ConfigureAwait(false);
		}

		#endregion
	}
}
