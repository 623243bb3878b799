/*
 * Drops device-specific entries for users who already have an all-devices entry. For example, {5,
 * 5;Pad, 6;Phone} becomes {5, 6;Phone}.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Teams
{
	public static class TeamMemberExtensions
	{
		public static IEnumerable<TeamMember> RemoveRedundantTeamMembers(this IEnumerable<TeamMember> teamMembers)
		{
			// Materialized once because the members are read twice.
			var source = teamMembers.ToArray();
			var membersWithAllSourceNames = source
					.Where(tm => tm.DeviceName == null)
					.Select(tm => tm.UserId)
					.ToHashSet();

			return source
				.Where(tm =>
					tm.DeviceName == null
					|| !membersWithAllSourceNames.Contains(tm.UserId)
					);
		}
	}
}
