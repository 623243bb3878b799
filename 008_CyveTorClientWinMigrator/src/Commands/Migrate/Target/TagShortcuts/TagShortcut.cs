/*
 * Holds one target tag shortcut: its tags, notes and key character.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagShortcuts
{
    public class TagShortcut
    {
        public string[] Tags { get; set; }
        public string Notes { get; set; }
        public char Key { get; set; }
    }
}
