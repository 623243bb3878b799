using System;
using System.Collections.Generic;
using CyveTor.Storage;
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.TeamReporting
{
	public class ReportTeam
	{
		public int TeamId { get; set; }
		public string Name { get; set; }
		public TeamMember[] Members { get; set; }
		public DateTime UpdatedUtcTime { get; set; }
		public RandomSequence Timestamp { get; set; }
		public Dictionary<string, string> Other { get; set; }
	}
}
