/*
 * Holds a tag array and notes as read-only fields, but keeps the array reference, so later changes
 * made by its owner show through Tags.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class TagNoteCombination
    {
        private readonly string[] tags;
        private readonly string notes;

        public TagNoteCombination(string[] tags, string notes)
        {
            this.tags = tags;
            this.notes = notes;
        }

        public string[] Tags => this.tags;
        public string Notes => this.notes;
    }
}
