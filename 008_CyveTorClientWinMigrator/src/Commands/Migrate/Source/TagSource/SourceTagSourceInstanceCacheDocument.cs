/*
 * Cached tag items of one tag source instance, with the timestamp kept as text.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
	public class SourceTagSourceInstanceCacheDocument
	{
		public SourceTagSourceItem[] Tags { get; set; }

		public string Timestamp { get; set; }

		public int TagSourceInstanceId { get; set; }
	}
}
