using System;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	/// <summary>
	/// One activity row; it points at either a group or a group list.
	/// </summary>
	public class SourceActivity
	{
		public SourceActivity(
			int activityId,
			string name,
			int? groupId,
			int? groupListId,
			DateTimeOffset start,
			DateTimeOffset end,
			string notes
		)
		{
			ActivityId = activityId;
			Name = name;
			GroupId = groupId;
			GroupListId = groupListId;
			Start = start;
			End = end;
			Notes = notes;
		}

		public int ActivityId { get; }

		public string Name { get; }

		public int? GroupId { get; }

		public int? GroupListId { get; }

		public DateTimeOffset Start { get; }

		public DateTimeOffset End { get; }

		public string Notes { get; }
	}
}
