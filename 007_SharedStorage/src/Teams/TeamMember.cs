/*
 * A team member is a user id plus an optional device name, where a null device name stands for all
 * of the user's devices. It converts to and from "id" or "id;device" text, and equality ignores
 * case in the device name.
 */
using System;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Teams
{
	public class TeamMember
	{
		public TeamMember(int userId, string deviceName)
		{
			UserId = userId;

			// After trimming, an empty result becomes null, so " Pad " becomes "Pad" and "  "
			// becomes null, meaning every device.
			DeviceName = deviceName?.Trim();
			if (DeviceName == string.Empty)
				DeviceName = null;
		}

		public int UserId { get; private set; }
		public string DeviceName { get; private set; }

		public static TeamMember Parse(string teamMember)
		{
			if (teamMember == null)
				throw new ArgumentNullException("teamMember");

			var parts = teamMember.SplitFirst(";");
			int userId;
			if (!int.TryParse(parts.Item1, out userId))
				throw new ArgumentException("Invalid team member value: " + teamMember);

			return new TeamMember(userId, parts.Item2);
		}

		public bool Includes(int userId, string deviceName)
		{
			// A member with no device name matches the user on any device.
			return userId == UserId
				&& (
					DeviceName == null
					|| string.Equals(DeviceName, deviceName, StringComparison.CurrentCultureIgnoreCase)
					);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as TeamMember);
		}

		public override int GetHashCode()
		{
			// Upper-casing keeps the hash consistent with the case-insensitive Equals. For user 2
			// with no device, the hash is 2*397 ^ 0 = 794.
			return (UserId*397) ^ (DeviceName?.ToUpperInvariant().GetHashCode() ?? 0);
		}

		public string Format()
		{
			return DeviceName == null
				? UserId.ToString()
				: string.Format("{0};{1}", UserId, DeviceName);
		}

		protected bool Equals(TeamMember other)
		{
			return other != null
				   && UserId == other.UserId
				   && string.Equals(DeviceName, other.DeviceName, StringComparison.InvariantCultureIgnoreCase);
		}

		public override string ToString()
		{
			return string.Format("{0}; {1}", UserId, DeviceName);
		}
	}
}
