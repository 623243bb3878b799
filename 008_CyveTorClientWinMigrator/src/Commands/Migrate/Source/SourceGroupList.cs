/*
 * Immutable snapshot of one source group list: its id, an optional color and the ids of the groups
 * it references.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
	public class SourceGroupList
	{
		public SourceGroupList(
			int groupListId,
			bool deleteWhenNotUsed,
			int? color,
			int[] groupIds
		)
		{
			GroupListId = groupListId;
			DeleteWhenNotUsed = deleteWhenNotUsed;
			Color = color;
			GroupIds = groupIds;
		}

		public int GroupListId { get; }

		public bool DeleteWhenNotUsed { get; }

		public int? Color { get; }

		public int[] GroupIds { get; }
	}
}
