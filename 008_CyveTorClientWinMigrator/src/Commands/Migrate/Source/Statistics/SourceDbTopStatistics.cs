/*
 * One top-statistics row holding its id, a count, a type string and an optional folder id that may
 * be null.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
	public class SourceDbTopStatistics
	{
		public int TopStatisticsId { get; set; }
		public int TopCount { get; set; }
		public string TopType { get; set; }
		public int? FolderId { get; set; }
	}
}
