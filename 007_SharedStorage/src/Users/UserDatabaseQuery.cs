/*
 * Builds an immutable filter for user lookups. Two static starting points select either deleted or
 * non-deleted users. Each With method returns a new copy with one criterion replaced and the
 * others carried over unchanged.
 */
using System.Linq;

namespace Shared.Storage.Users
{
	public class UserDatabaseQuery
	{
		/// <summary>
		/// Both starting points have null user ids and a null type-and-key.
		/// </summary>
		public static UserDatabaseQuery AllNotMarkedAsDeleted = new UserDatabaseQuery(null, null, false);
		public static UserDatabaseQuery AllMarkedAsDeleted = new UserDatabaseQuery(null, null, true);

		private UserDatabaseQuery(int[] userIds, UserTypeAndKey userTypeAndKey, bool markedAsDeleted)
		{
			UserIds = userIds;
			UserTypeAndKey = userTypeAndKey;
			MarkedAsDeleted = markedAsDeleted;
		}

		public int[] UserIds { get; }
		public UserTypeAndKey UserTypeAndKey { get; }
		public bool MarkedAsDeleted { get; }

		public UserDatabaseQuery WithUserIds(params int[] userIds)
		{
			// Duplicates are removed, so WithUserIds(3, 3, 5) stores [3, 5]. A null array stays
			// null, while calling with no arguments gives an empty array rather than null.
			var userIdsAfterUpdate = userIds == null ? null : userIds.Distinct().ToArray();
			return new UserDatabaseQuery(userIdsAfterUpdate, UserTypeAndKey, MarkedAsDeleted);
		}

		public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey)
		{
			// The UserTypeAndKey constructor throws if either string is null.
			return WithUserTypeAndKey(new UserTypeAndKey(userType, userKey));
		}

		public UserDatabaseQuery WithUserTypeAndKey(UserTypeAndKey userTypeAndKey)
		{
			return new UserDatabaseQuery(UserIds, userTypeAndKey, MarkedAsDeleted);
		}
	}
}
