/*
 * Holds the stopwatch's last tags and notes as a plain tag-note pair.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastStopwatchTag : TagNoteCombination
    {
        public LastStopwatchTag(string[] tags, string notes) : base(tags, notes) { }
    }
}
