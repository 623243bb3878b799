namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.PinnedTags
{
	public class SourcePinnedTag
	{
		public string[] Groups { get; set; }

		public bool IsBillable { get; set; }

		public string Notes { get; set; }

		public int PinIndex { get; set; }
	}
}
