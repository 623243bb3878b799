/*
 * Mutable row for one named statistic, placed in a statistics group through StatisticsGroupId and
 * optionally tied to a timeline.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
	public class SourceDbStatistics
	{
		public int StatisticsId { get; set; }

		public string Name { get; set; }

		public int Color { get; set; }

		public bool IsVisible { get; set; }

		public string StatisticsType { get; set; }

		public int StatisticsGroupId { get; set; }

		public int? TimelineId { get; set; }
	}
}
