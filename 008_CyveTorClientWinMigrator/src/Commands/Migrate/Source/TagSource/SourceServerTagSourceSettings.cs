/*
 * Settings for a server tag source, holding only the server identifier.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource
{
	public class SourceServerTagSourceSettings
	{
		public int ServerId { get; set; }
	}
}
