/*
 * Plain record pairing an array of time entry ids with two string index values; an unset array is
 * null, not empty.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Plugins.FreshBooks
{
	public class SourceFreshBooksDailyTimeEntryPerProjectDocument
	{
		public string[] PluginOwnedTimeEntryIds { get; set; }
		public string Index1 { get; set; }
		public string Index2 { get; set; }
	}
}
