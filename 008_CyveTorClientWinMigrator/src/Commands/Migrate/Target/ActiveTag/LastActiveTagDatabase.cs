/*
 * Writes migrated last-used tag state into a document database: the controller record, the
 * stopwatch tag, the pomodoro tags and the timer durations. The constructor configures the shared
 * database for all four types. Each Update method then passes one object to CreateAsync, so
 * configuration always comes before any write.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag
{
    public class LastActiveTagDatabase
    {
        private readonly DocumentDatabase documentDatabase;

        public LastActiveTagDatabase(DocumentDatabase documentDatabase)
        {
            this.documentDatabase = documentDatabase;

            // Every type written below is configured here, so a new type written by this class
            // needs its own Configure call.
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastActiveTagController>());
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastStopwatchTag>());
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastPomodoroTag>());
            this.documentDatabase.Configure(DocumentConfiguration.Create<LastTimerDurations>());
        }


        public async Task UpdateLastActiveTagControllerAsync(LastActiveTagController lastActiveTagController, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) skips resuming on the caller's synchronization context, as in
            // the three methods below.
            await this.documentDatabase.CreateAsync(lastActiveTagController, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateLastStopwatchTagAsync(LastStopwatchTag lastStopwatchTag, CancellationToken cancellationToken)
        {
            await this.documentDatabase.CreateAsync(lastStopwatchTag, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateLastPomodoroTagAsync(LastPomodoroTag lastPomodoroTag, CancellationToken cancellationToken)
        {
            await this.documentDatabase.CreateAsync(lastPomodoroTag, cancellationToken).ConfigureAwait(false);
        }

        public async Task UpdateLastTimerDurationsAsync(LastTimerDurations lastTimerDurations, CancellationToken cancellationToken)
        {
            await this.documentDatabase.CreateAsync(lastTimerDurations, cancellationToken).ConfigureAwait(false);
        }
    }
}
