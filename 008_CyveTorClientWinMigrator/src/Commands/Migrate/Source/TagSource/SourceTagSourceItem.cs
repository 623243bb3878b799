/*
 * One tag source entry: a set of tags plus notes.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
	public class SourceTagSourceItem
	{
		public string[] Tags { get; set; }

		public string Notes { get; set; }
	}
}
