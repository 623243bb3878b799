/*
 * Holds the tags and notes last used for pomodoro work and break periods, as two separate tag-note
 * pairs.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastPomodoroTag
    {
        public LastPomodoroTag(TagNoteCombination workTag, TagNoteCombination breakTag)
        {
            WorkTag = workTag;
            BreakTag = breakTag;
        }

        public TagNoteCombination WorkTag { get; set; }
        public TagNoteCombination BreakTag { get; set; }
    }
}
