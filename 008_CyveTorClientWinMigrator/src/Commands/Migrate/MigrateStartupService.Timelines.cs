/*
 * Copies each timeline read from the source database into the target store and returns the source,
 * created and view timeline for each one kept. Timelines are visited in the order given by
 * OrderTimelines. Each gets a view timeline, and only "UsersTimeline" sources also get a new
 * client master timeline with their change logs migrated, both inside one SQL transaction.
 * Entity-key index updates follow that commit. After the loop a separate transaction sets a
 * sequence to the highest GlobalSequence among the view timelines, and migrationInfo collects the
 * mapping from source timeline ids to view timelines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Encryption;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.SystemInformation;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public partial class MigrateStartupService : IStartupService
    {
        /// <summary>
        /// Returns one tuple per timeline whose view timeline was not null; Item2 is null for
        /// timelines that were not "UsersTimeline".
        /// </summary>
        private async Task<Tuple<SourceTimeline, Timeline, ViewTimeline>[]> MigrateTimelinesAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            using (Profiler.Task("MigrateStartupService.StartAsync"))
            {
                var sourceDeviceInfo = await deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
                var sourceSystemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, sourceDeviceInfo);
                var viewTimelines = new List<Tuple<SourceTimeline, Timeline, ViewTimeline>>();

                var sourceTimelines = sourceDatabaseReader.GetTimelines(cancellationToken).ToArray();

                MigratorConsoleWriter.Write(new ConsoleEntry.Info("Engine creators:"));
                // Items are counted once up front so the total across all timelines is known
                // before migration starts; a duplicate timeline key would make ToDictionary throw.
                var itemCounts = sourceTimelines.ToDictionary(x => x, x => x.Items().Count());
                var engineItemsCount = itemCounts.Values.Sum();

                // Reports a single completed step before any timeline is processed.
                progressReport.GetReporter(1, 1).Invoke(1);

                var order = 0;
                // The same dictionary is handed to every MigrateChangeLogsAsync call, so it
                // carries state from one timeline to the next.
                var items = new Dictionary<int, int>();
                foreach (var sourceTimeline in OrderTimelines(sourceTimelines))
                {
                    MigratorConsoleWriter.Write(new ConsoleEntry.Info($"{sourceTimeline.TypeName} / {++order} / {sourceTimelines.Length}"));

                    Timeline createdTimeline = null;
                    // Other timeline types keep createdTimeline null, so they get a view timeline
                    // with a null key and no change-log migration or index update.
                    if (sourceTimeline.SourceTypeName == "UsersTimeline")
                    {
                        // With environment id "E" and source timeline id 7 this yields
                        // "client-E-7".
                        var newTimelineKey = $"client-{sourceSystemEnvironment.EnvironmentId}-{sourceTimeline.TimelineId}";
                        var changeLogSchema = ChangeLogSchemas.All.FirstOrDefault(x => x.Type.Name == sourceTimeline.TypeName);
                        if (changeLogSchema == null)
                        {
                            throw new InvalidOperationException($"Cannot find changelog schema for '{sourceTimeline.TypeName}'");
                        }
                        createdTimeline = await timelineService
                            .CreateTimelineAsync(
                                CreateTimeline.ClientMaster(newTimelineKey, 0, null, changeLogSchema, null,
                                    sourceSystemEnvironment), cancellationToken).ConfigureAwait(false);
                    }

                    ViewTimeline viewTimeline;
                    Tuple<ChangeLog, EntityKeyItem[]> entityKeyChanges;
                    // Commit is only reached after both the view timeline and the change-log
                    // migration finish without throwing.
                    using (var transaction = await sqlDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        viewTimeline = await targetCoreDatabase.CreateViewTimelineAsync(transaction,
                            sourceTimeline, createdTimeline?.TimelineKey, migrationInfo, cancellationToken).ConfigureAwait(false);

                        entityKeyChanges = createdTimeline == null ? null : await MigrateChangeLogsAsync(transaction, sourceTimeline,
                            createdTimeline,
                            itemCounts[sourceTimeline],
                            engineItemsCount,
                            items,
                            cancellationToken);

                        transaction.Commit();
                    }

                    // The index is written after the transaction has committed and only when at
                    // least one entity key change was collected.
                    if (entityKeyChanges != null && entityKeyChanges.Item2.Any())
                    {
                        using (Profiler.Task("Updating index"))
                        {
                            var changeLog = entityKeyChanges.Item1;
                            var changes = entityKeyChanges.Item2;

                            // The index covers the committed range of the migrated change log,
                            // From through To.
                            var changeLogIndex = ChangeLogIndex.CreateNew(
                                changeLog.ChangeLogKey,
                                ChangeLogEntityKeyIndex.Name,
                                changeLog.CommitedRange.From,
                                changeLog.CommitedRange.To);
                            // The first set passed is empty and the second holds every entity key
                            // item collected from the migration.
                            await entityKeyIndexDatabase.UpdateAsync(
                                changeLogIndex, new EntityKeyItem[] { }, changes, cancellationToken).
                                ConfigureAwait(false);
                        }
                    }

                    if (viewTimeline != null)
                    {
                        viewTimelines.Add(Tuple.Create(sourceTimeline, createdTimeline, viewTimeline));
                        migrationInfo.SourceTimelineIdToTargetTimelineMap.Add(sourceTimeline.TimelineId, viewTimeline);
                    }

                    // When there are no items at all, this loop advances progress itself by the
                    // cap divided by the number of timelines; otherwise the item counts are passed
                    // to MigrateChangeLogsAsync.
                    if (engineItemsCount == 0)
                    {
                        progressReport.GetReporter(1, ProgressCapPercent / sourceTimelines.Length).Invoke(1);
                    }
                }

                // Any view timeline is enough to set the sequence, and its value is the maximum
                // GlobalSequence so it is not below any migrated timeline.
                if (viewTimelines.Select(x => x.Item3).Any())
                {
                    using (var transaction = await sqlDatabase.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
                    {
                        await targetCoreDatabase.SetSequenceAsync(transaction, StringResources.ReadString(6959), viewTimelines.Max(x => x.Item3.GlobalSequence), cancellationToken).ConfigureAwait(false);
                        transaction.Commit();
                    }
                }

                // The array follows the order produced by OrderTimelines, not the order the source
                // database returned.
                return viewTimelines.ToArray();
            }
        }
    }
}
