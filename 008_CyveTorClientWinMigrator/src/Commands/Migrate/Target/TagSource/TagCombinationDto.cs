/*
 * Pairs a tag array with free-text notes, both set once in the constructor and exposed only
 * through getters.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagCombinationDto
    {
        private readonly string[] _Tags;
        private readonly string _Notes;
        public TagCombinationDto(string[] tags, string notes)
        {
            // The array reference is stored as passed, so later changes to its elements show up
            // through Tags.
            _Tags = tags;
            _Notes = notes;
        }
        public string[] Tags
        {
            get { return _Tags; }
        }
        public string Notes
        {
            get { return _Notes; }
        }
    }
}
