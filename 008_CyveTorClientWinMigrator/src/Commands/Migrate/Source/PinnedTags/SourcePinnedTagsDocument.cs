namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags
{
	public class SourcePinnedTagsDocument
	{
		public SourcePinnedTag[] PinnedTags { get; set; }
	}
}
