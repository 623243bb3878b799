/*
 * Mutable row that pairs a group statistics identifier with an operator string.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Statistics
{
	public class SourceDbGroupStatistics
	{
		public int GroupStatisticsId { get; set; }

		public string Operator { get; set; }
	}
}
