using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Users
{
	/// <summary>
	/// Keeps ServerUser documents in the document database, keyed by "type/key" and indexed by the
	/// deleted mark, and publishes a UserSaved after every save or delete.
	/// </summary>
	public class UserDatabase : IUserDatabase
	{
		private readonly DocumentDatabase _documentDatabase;
		private readonly IObserver<UserSaved> _userSavedObserver;

		public UserDatabase(DocumentDatabase documentDatabase, IObserver<UserSaved> userSavedObserver)
		{
			_documentDatabase = documentDatabase;
			_userSavedObserver = userSavedObserver;

			_documentDatabase.Configure(
				DocumentConfiguration.Create<ServerUser>()
					.SetDocumentType("ServerUser")
					.SetId(u => u.UserId)
					.SetComputedKey(u => UserTypeAndKey.Format(u.UserType, u.UserKey))
					.SetComputedIndex(u => GetDeletedIndex(u.MarkedAsDeleted))
					.SetComputedTimestamp(u => u.Timestamp?.Format(), t => RandomSequence.Parse(t).Next().Format())
					.DoNotSerialize(u => u.Timestamp)
					.SetUpdatedUtcTime(u => u.UpdatedUtcTime)
					.SetUpdateDocumentMetadata((u, dm) =>
					{
						u.UserId = int.Parse(dm.Id);
						u.Timestamp = RandomSequence.Parse(dm.Timestamp);
						u.UpdatedUtcTime = dm.UpdatedUtcTime;
						return u;
					})
			);
		}

		private static string GetDeletedIndex(bool markedAsDeleted)
		{
			return markedAsDeleted ? "1" : "0";
		}

		public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
		{
			var documentQuery = DocumentQuery.All.WithIndex(GetDeletedIndex(query.MarkedAsDeleted));
			if (query.UserIds != null)
				documentQuery = documentQuery.WithIds(query.UserIds.Select(id => id.ToString()).ToArray());
			if (query.UserTypeAndKey != null)
				documentQuery = documentQuery.WithKeys(query.UserTypeAndKey.Format());

			return _documentDatabase.GetAsync<ServerUser>(documentQuery, cancellationToken);
		}

		/// <summary>
		/// A user without a timestamp is created; any other is updated.
		/// </summary>
		public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
		{
			ServerUser oldUser = null;
			ServerUser savedUser;
			if (user.Timestamp == null)
			{
				savedUser = await _documentDatabase.CreateAsync(user, cancellationToken).ConfigureAwait(false);
			}
			else
			{
				oldUser = await GetByIdAsync(user.UserId, cancellationToken).ConfigureAwait(false);
				if (oldUser == null)
					throw new DBConcurrencyException($"User not found: {user.UserId}");

				savedUser = await _documentDatabase.UpdateAsync(user, cancellationToken).ConfigureAwait(false);
			}

			_userSavedObserver.OnNext(new UserSaved(oldUser, savedUser));
			return savedUser;
		}

		/// <summary>
		/// Only marks the user as deleted, so what refers to the user id still finds it; an absent
		/// or already deleted user is left alone.
		/// </summary>
		public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
		{
			var oldUser = await GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
			if (oldUser == null || oldUser.MarkedAsDeleted)
				return;

			// Read again so the notice keeps the old state apart from the changed copy.
			var user = await GetByIdAsync(userId, cancellationToken).ConfigureAwait(false);
			user.MarkedAsDeleted = true;
			var savedUser = await _documentDatabase.UpdateAsync(user, cancellationToken).ConfigureAwait(false);

			_userSavedObserver.OnNext(new UserSaved(oldUser, savedUser));
		}

		private async Task<ServerUser> GetByIdAsync(int userId, CancellationToken cancellationToken)
		{
			return (await _documentDatabase.GetAsync<ServerUser>(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
		}
	}
}
