/*
 * Converts the last-used timer state read from the source database into target objects: the last
 * active tag controller, the last stopwatch tags, the last timer durations and the last pomodoro
 * tags. Each method asks the reader for one item and passes the cancellation token through. It
 * returns null when the source has no such item, and otherwise copies that item's fields into a
 * new target object. The methods share no state and do not depend on one another's results.
 */
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;

namespace Encryption
{
    internal class ActiveTagFactory
    {
        public static LastActiveTagController CreateLastActiveTag(SourceDatabaseReader sourceReader,
            CancellationToken ct)
        {
            var sourceLastActiveTagController = sourceReader.GetLastActiveTagController(ct);

            if (sourceLastActiveTagController == null)
            {
                return null;
            }

            // Only the controller name is carried over.
            var lastActiveTagController = new LastActiveTagController(sourceLastActiveTagController.ControllerName);

            return lastActiveTagController;
        }

        public static LastStopwatchTag CreateLastStopwatchTag(SourceDatabaseReader sourceReader, CancellationToken ct)
        {
            var sourceLastStopwatchTag = sourceReader.GetLastStopwatchTag(ct);

            if (sourceLastStopwatchTag == null)
            {
                return null;
            }

            var lastStopwatchTag = new LastStopwatchTag(sourceLastStopwatchTag.LastTags, sourceLastStopwatchTag.LastNotes);

            return lastStopwatchTag;
        }

        public static LastTimerDurations CreateLastTimerDurations(SourceDatabaseReader sourceReader, CancellationToken ct)
        {
            var sourceLastTimerDurations = sourceReader.GetLastTimerDurations(ct);

            if (sourceLastTimerDurations == null)
            {
                return null;
            }

            // Each source key/value entry becomes one LastDurationKeyValuePair, in source order,
            // and ToList materializes them before construction.
            var lastTimerDurations = new LastTimerDurations(sourceLastTimerDurations.LastTimerDurationList.Select(l => new LastDurationKeyValuePair(l.Key, l.Value)).ToList());

            return lastTimerDurations;
        }

        public static LastPomodoroTag CreateLastPomodoroTag(SourceDatabaseReader sourceReader, CancellationToken ct)
        {
            var sourceLastPomodoroTag = sourceReader.GetLastPomodoroTag(ct);

            if (sourceLastPomodoroTag == null)
            {
                return null;
            }

            // Work tags and break tags each pair with their own notes in separate
            // TagNoteCombination values, passed work first and break second.
            var lastPomodoroTag = new LastPomodoroTag(new TagNoteCombination(sourceLastPomodoroTag.LastWorkTags, sourceLastPomodoroTag.LastWorkNotes),
                new TagNoteCombination(sourceLastPomodoroTag.LastBreakTags, sourceLastPomodoroTag.LastBreakNotes));

            return lastPomodoroTag;
        }
    }
}
