/*
 * Pairs a user's state before and after a save; either side may be null, but not both.
 */
using System;

namespace Shared.Storage.Users
{
	public class UserSaved
	{
		public UserSaved(ServerUser userBeforeSave, ServerUser userAfterSave)
		{
			if (userBeforeSave == null && userAfterSave == null)
				throw new ArgumentNullException(nameof(userAfterSave));

			UserBeforeSave = userBeforeSave;
			UserAfterSave = userAfterSave;
		}

		/// <summary>
		/// Prefers the before-save id and falls back to the after-save one, which the constructor
		/// guarantees is present in that case.
		/// </summary>
		public int UserId => UserBeforeSave?.UserId ?? UserAfterSave.UserId;
		public ServerUser UserBeforeSave { get; }
		public ServerUser UserAfterSave { get; }
	}
}
