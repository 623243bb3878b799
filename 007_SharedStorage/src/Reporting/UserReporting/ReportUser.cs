using System;
using System.Collections.Generic;
using CyveTor.Storage;

namespace Shared.Storage.Reporting.UserReporting
{
	public class ReportUser
	{
		public int UserId { get; set; }
		public string UserKey { get; set; }
		public string Username { get; set; }
		public string DisplayName { get; set; }
		public string Name { get; set; }
		public DateTime UpdatedUtcTime { get; set; }
		public RandomSequence Timestamp { get; set; }
		public Dictionary<string, string> Other { get; set; }
	}
}
