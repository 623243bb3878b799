/*
 * Plain data holder for a team in a report: its id, name and members.
 */
using System;
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries
{
	public class CommonReportTeam
    {
        public Int32 TeamId { get; set; }

        public String Name { get; set; }

        public TeamMember[] Members { get; set; }
    }
}
