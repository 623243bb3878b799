/*
 * Stored definition of one tag source instance, with its settings kept as a serialized string and
 * its starting tags kept as an array.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
	public class SourceTagSourceInstanceDocument
	{
		public string ServiceProviderId { get; set; }

		public string Name { get; set; }

		public string[] StartingTags { get; set; }

		public bool IsApprovedTagSource { get; set; }

		public string SerializedSettings { get; set; }

		public int DocumentId { get; set; }
	}
}
