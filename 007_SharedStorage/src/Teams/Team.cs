using System;
using System.Collections.Generic;
using System.Linq;
using CyveTor.Storage;

namespace Shared.Storage.Teams
{
	/// <summary>
	/// Immutable. A team without a timestamp has not been stored yet.
	/// </summary>
	public class Team
	{
		private Team(int teamId, string name, TeamMember[] members, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			TeamId = teamId;
			Name = name;
			Members = members;
			Timestamp = timestamp;
			UpdatedUtcTime = updatedUtcTime;
		}

		public int TeamId { get; }
		public string Name { get; }
		public TeamMember[] Members { get; }
		public RandomSequence Timestamp { get; }
		public DateTime UpdatedUtcTime { get; }

		/// <summary>
		/// A null member list becomes an empty one; redundant device entries are dropped.
		/// </summary>
		public static Team CreateFromValues(int teamId, string name, IEnumerable<TeamMember> members, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			return new Team(teamId, name, (members ?? Enumerable.Empty<TeamMember>()).RemoveRedundantTeamMembers().ToArray(), timestamp, updatedUtcTime);
		}
	}
}
