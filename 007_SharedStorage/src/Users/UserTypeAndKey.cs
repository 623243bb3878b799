/*
 * Identifies a user by a non-null type and key, and converts to and from the text form type/key.
 */
using System;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Users
{
	public class UserTypeAndKey
	{
		public UserTypeAndKey(string userType, string userKey)
		{
			if (userType == null)
				throw new ArgumentNullException(nameof(userType));
			if (userKey == null)
				throw new ArgumentNullException(nameof(userKey));

			UserType = userType;
			UserKey = userKey;
		}

		public string UserType { get; }
		public string UserKey { get; }

		public static UserTypeAndKey Parse(string value)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));

			var parts = value.SplitFirst("/");
			// The two parts of the split become the type and the key; if either part is null, the
			// constructor throws.
			return new UserTypeAndKey(parts.Item1, parts.Item2);
		}

		public string Format()
		{
			return Format(UserType, UserKey);
		}

		public static string Format(string userType, string userKey)
		{
			// For example, Format("Windows", "S-1-5") gives "Windows/S-1-5". This static form has
			// no null check, so a null part is written as empty text.
			return $"{userType}/{userKey}";
		}
	}
}
