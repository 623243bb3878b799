/*
 * Immutable pair of an optional team id and a member array, both stored as given with no checks.
 */
using System;
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries.Queries
{
    public class CommonReportTeamQuery
    {
	    public CommonReportTeamQuery(int? teamId, TeamMember[] teamMembers)
	    {
	        TeamId = teamId;
            TeamMembers = teamMembers;
	    }

	    public Int32? TeamId { get; }

	    public TeamMember[] TeamMembers { get; }
	}
}
