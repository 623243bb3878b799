/*
 * Mutable row for a statistics group, sharing the StatisticsGroupId key with SourceDbStatistics;
 * its graph type and timeline are optional.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
	public class SourceDbStatisticsGroup
	{
		public int StatisticsGroupId { get; set; }

		public string Name { get; set; }

		public int DisplayOrder { get; set; }

		public int StatisticsGroupType { get; set; }

		public int? GraphType { get; set; }

		public int GroupBy { get; set; }

		public int UpdatedTimestamp { get; set; }

		public int? TimelineId { get; set; }
	}
}
