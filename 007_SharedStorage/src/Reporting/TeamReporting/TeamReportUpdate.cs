/*
 * Holds one immutable batch of team report changes tagged with a sequence value: whole teams to
 * create or update, and only the ids of teams to delete.
 */
using CyveTor.Storage;

namespace Shared.Storage.Reporting.TeamReporting
{
	public class TeamReportUpdate
	{
		public TeamReportUpdate(
			RandomSequence timestamp,
			ReportTeam[] createTeams, ReportTeam[] updateTeams, int[] deleteTeams
		)
		{
			Timestamp = timestamp;
			CreateTeams = createTeams;
			UpdateTeams = updateTeams;
			DeleteTeams = deleteTeams;
		}

		public RandomSequence Timestamp { get; }

		public ReportTeam[] CreateTeams { get; }
		public ReportTeam[] UpdateTeams { get; }
		public int[] DeleteTeams { get; }

	}
}
