/*
 * One recent search, made of its text and an integer timeline id.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch
{
	public class SourceRecentSearch
	{
		public string SearchText { get; set; }
		public int TimelineId { get; set; }
	}
}
