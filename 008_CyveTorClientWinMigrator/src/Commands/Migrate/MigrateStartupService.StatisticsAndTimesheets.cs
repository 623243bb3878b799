/*
 * Copies data from the old client's database into the new stores in a fixed order: settings,
 * recent searches, statistics, timesheets, then the last active tag state. Each step opens a
 * profiler scope, prints a heading, reads through the shared sourceDatabaseReader field using a
 * mapper or factory, and writes the results to its own target database. Every write is awaited
 * before the next one starts, and the same cancellation token reaches each read and write.
 */
using System.Threading;
using System.Threading.Tasks;
using Encryption;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using static CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting.ConsoleEntry;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public partial class MigrateStartupService : IStartupService
    {
        private async Task RunMigrationStepsAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            // Settings go first; recent searches and timesheets also need migrationInfo.
            await MigrateSettingsAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
            await SaveRecentSearchesAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
            // Statistics is the only data step here that runs without migrationInfo.
            await MigrateStatisticsAsync(cancellationToken).ConfigureAwait(false);
            await MigrateTimesheetsAsync(migrationInfo, cancellationToken).ConfigureAwait(false);
            await MigrateLastActiveTagAsync(cancellationToken).ConfigureAwait(false);
        }
        
        private async Task MigrateStatisticsAsync(CancellationToken cancellationToken)
        {
            // The using block disposes the profiler scope even when a step throws, so the timing
            // covers the heading, the read and every save.
            using (Profiler.Task($"{nameof(MigrateStartupService)}.{nameof(MigrateStatisticsAsync)}()"))
            {
                MigratorConsoleWriter.Write(new Info($"Statistics"));
                
                var statistics = StatisticsMapper.MigrateStatisticsGroups(sourceDatabaseReader, cancellationToken);
                // Saves are awaited one by one, so statistics reach the database in the order the
                // mapper yields them and never overlap.
                foreach (var statistic in statistics)
                {
                    await statisticsDatabase
                        .SaveAsync(statistic, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
        
        private async Task MigrateTimesheetsAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(MigrateStartupService)}.{nameof(MigrateTimesheetsAsync)}()"))
            {
                MigratorConsoleWriter.Write(new Info($"Timesheets"));
                
                // migrationInfo is passed in here, so it must already be filled in by the earlier
                // steps.
                var timesheets = TimesheetMigrator.ReadTimesheets(sourceDatabaseReader, migrationInfo, cancellationToken);

                foreach (var timesheet in timesheets)
                {
                    await timesheetDatabase
                        .SaveAsync(timesheet, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
        
        private async Task MigrateLastActiveTagAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{nameof(MigrateStartupService)}.{nameof(MigrateLastActiveTagAsync)}()"))
            {
                MigratorConsoleWriter.Write(new Info($"Last active task state"));
                
                // Each of the four states is checked for null separately. When the factory returns
                // null for one of them, only that update is skipped and the others still run.
                var lastActiveTagController = ActiveTagFactory.CreateLastActiveTag(sourceDatabaseReader, cancellationToken);
                if (lastActiveTagController != null)
                {
                    await lastActiveTagDatabase
                        .UpdateLastActiveTagControllerAsync(lastActiveTagController, cancellationToken)
                        .ConfigureAwait(false);
                }
                
                var stopwatch = ActiveTagFactory.CreateLastStopwatchTag(sourceDatabaseReader, cancellationToken);
                if (stopwatch != null)
                {
                    await lastActiveTagDatabase
                        .UpdateLastStopwatchTagAsync(stopwatch, cancellationToken)
                        .ConfigureAwait(false);
                }

                var timer = ActiveTagFactory.CreateLastTimerDurations(sourceDatabaseReader, cancellationToken);
                if (timer != null)
                {
                    await lastActiveTagDatabase
                        .UpdateLastTimerDurationsAsync(timer, cancellationToken)
                        .ConfigureAwait(false);
                }

                // Pomodoro state is written last. If cancellation stops an earlier await, the
                // later states are not written.
                var pomodoro = ActiveTagFactory.CreateLastPomodoroTag(sourceDatabaseReader, cancellationToken);
                if (pomodoro != null)
                {
                    await lastActiveTagDatabase
                        .UpdateLastPomodoroTagAsync(pomodoro, cancellationToken)
                        .ConfigureAwait(false);
                }
            }
        }
    }
}
