/*
 * Shortcut bound to a single character key, holding tag groups and notes.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagShortcuts
{
	public class SourceTagShortcut
	{
		public string[] TagGroups { get; set; }

		public string Notes { get; set; }

		public char Key { get; set; }
	}
}
