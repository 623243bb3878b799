/*
 * Flat shape of a team as stored in the document database, with conversions both ways to the Team
 * domain object.
 */
using System;
using System.Linq;
using CyveTor.Storage;

namespace Shared.Storage.Teams
{
	public class TeamDto
	{
	    public int TeamId { get; set; }
	    public string Name { get; set; }
	    public TeamMemberDto[] Members { get; set; }
	    /// <summary>
	    /// Held as text. Create writes it with Format, and CreateTeam reads it back with
	    /// RandomSequence.Parse.
	    /// </summary>
	    public string Timestamp { get; set; }
	    public DateTime UpdatedUtcTime { get; set; }

	    public Team CreateTeam()
	    {
	        return Team.CreateFromValues(
	            TeamId,
	            Name,
	            Members?.Select(m => new TeamMember(m.MemberId, m.DeviceName)),
	            RandomSequence.Parse(Timestamp),
                UpdatedUtcTime
	            );
	    }

        public static TeamDto Create(Team team)
	    {
	        if (team == null)
	            return null;

	        // A team without a timestamp keeps a null Timestamp, which SaveAsync treats as a new
	        // team. Each member's UserId is stored as MemberId.
	        return new TeamDto
	            {
	                TeamId = team.TeamId,
	                Name = team.Name,
	                Members =
	                    team.Members.Select(
	                        m => new TeamMemberDto { MemberId = m.UserId, DeviceName = m.DeviceName }).ToArray(),
	                Timestamp = team.Timestamp?.Format(),
	                UpdatedUtcTime = team.UpdatedUtcTime
	            };
	    }
	}
}
