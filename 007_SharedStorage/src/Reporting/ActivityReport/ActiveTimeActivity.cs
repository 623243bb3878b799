/*
 * An immutable record of one named activity from StartTime to EndTime, with a nullable group list
 * id and a nullable active flag.
 */
using System;

namespace Shared.Storage.Reporting.ActivityReport
{
	public class ActiveTimeActivity
	{
		public ActiveTimeActivity(string name, int? groupListId, bool? isActive, DateTime startTime, DateTime endTime)
		{
			Name = name;
			GroupListId = groupListId;
			IsActive = isActive;
			StartTime = startTime;
			EndTime = endTime;
		}

		public string Name { get; }

		public int? GroupListId { get; }

		public bool? IsActive { get; }

		public DateTime StartTime { get; }

		public DateTime EndTime { get; }
	}
}
