/*
 * Mutable row that ties a group statistics entry to an optional group or folder.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
	public class SourceDbGroupStatisticsGroup
	{
		public int GroupStatisticsGroupId { get; set; }

		public int GroupStatisticsId { get; set; }

		public int? GroupId { get; set; }

		public int? FolderId { get; set; }
	}
}
