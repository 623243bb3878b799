/*
 * Per-server paused flag, linked to SourceServer through the shared ServerId value.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server
{
	public class SourceServerDocument
	{
		public bool IsPaused { get; set; }
		public int ServerId { get; set; }
	}
}
