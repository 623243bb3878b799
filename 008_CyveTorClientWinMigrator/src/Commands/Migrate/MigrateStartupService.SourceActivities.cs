/*
 * Moves one source timeline into the target change log inside the given transaction, in three
 * steps: general changes, then folder changes, then activities read in batches of 2000. Each
 * change goes to the collector's CollectChange, and the collector also holds the pending queue,
 * the key list, the change log row and the progress reporter. While the next activity batch is
 * read and built, the previous batch is copied by a background task, and only one copy runs at a
 * time. Afterwards the remaining queued changes are written, progress is set to full, and the
 * change log's range and last entity id are updated.
 */
using Autofac;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Storage;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Databases;
using Shared.Storage.Timelines;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Encryption;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public partial class MigrateStartupService : IStartupService
    {
        /// <summary>
        /// Returns null when ItemCount is 0; otherwise returns the updated change log and the key
        /// items of every change but activities, in the order the changes were produced.
        /// </summary>
        public async Task<Tuple<ChangeLog, EntityKeyItem[]>> MigrateApplySourceActivitiesAsync(Timeline Timeline, IDatabaseTransaction Transaction, SourceTimeline Source, Dictionary<int, int> ActivityEntityIdMap, int ItemCount, int TotalItemCount, CancellationToken CancelToken)
        {
            using (Profiler.Task(StringResources.ReadString(7008), null))
            {
                Profiler.Info(StringResources.ReadString(7053), Timeline.Schema.Type.Name);
                // ItemCount is also the divisor's partner in the progress cap below and the
                // final progress value, so a zero count returns before any database work is done.
                if (ItemCount == 0)
                {
                    return null;
                }
                // The cap is scaled by this timeline's share of all entities; TotalItemCount must be
                // non-zero here. For example, a cap of 90 with ItemCount
                // 3 and TotalItemCount 10 gives 27.
                Action<long> ReportProgress = this.progressReport.GetReporter(ItemCount, ProgressCapPercent * ItemCount / TotalItemCount);
                // Loads the current change log row. Its key and ContentSize are used again by the
                // final write and the range update.
                SqlChangeLog ChangeLogStore = await this.targetCoreDatabase.GetChangeLogAsync(Transaction, Timeline.PublicChangeLogKey, CancelToken).ConfigureAwait(false);
                // These maps are shared by GetChanges, GetFolderChanges and BuildChangeLog, so ids
                // mapped in an earlier step can be looked up by a later one.
                Dictionary<int, int> FolderIdMap = new Dictionary<int, int>();
                Dictionary<int, int> GroupIdMap = new Dictionary<int, int>();
                Dictionary<int, int> GroupListIdMap = new Dictionary<int, int>();
                Dictionary<int, string> NameById = new Dictionary<int, string>();
                // A concurrent queue, because the copy task started below runs on a pool thread
                // while the next batch's changes are being collected through the collector that
                // holds this queue.
                ConcurrentQueue<Change> PendingChanges = new ConcurrentQueue<Change>();
                // Name lookups ignore case, so names that differ only in case resolve to one id.
                Dictionary<string, int> IdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> GroupListIdByKey = new Dictionary<string, int>();
                int LastContentId = 0;
                int TotalChanges = 0;
                List<EntityKeyItem> EntityKeys = new List<EntityKeyItem>();
                ChangeCollector Collector = new ChangeCollector { PendingChanges = PendingChanges, EntityKeys = EntityKeys, ChangeLogStore = ChangeLogStore, ReportProgress = ReportProgress,
                    RunContext = new MigrationRunContext { Timeline = Timeline, Transaction = Transaction, CancelToken = CancelToken, Service = this } };
                Action<Change> OnChange = Collector.CollectChange;
                Change[] sourceChanges = this.GetChanges(Source.TypeName, Timeline.Schema, FolderIdMap, GroupIdMap, NameById, IdByName, CancelToken);
                // The range starts at the first change and ends at the last one. Both are null
                // when there are no changes.
                RandomSequence RangeStart = sourceChanges.FirstOrDefault()?.ChangeId;
                RandomSequence RangeEnd = sourceChanges.LastOrDefault()?.ChangeId;
                int num;
                // LastEntityId is the highest entity id so far, or 0 when there are no changes. It
                // is passed to the following step.
                if (!sourceChanges.Any<Change>())
                {
                    num = 0;
                }
                else
                {
                    num = sourceChanges.Max((Change o) => o.EntityId);
                }
                int LastEntityId = num;
                sourceChanges.Each(OnChange);
                Change[] folderChanges = this.GetFolderChanges(Source.TypeName, Source.TimelineId, FolderIdMap, RangeEnd, LastEntityId, CancelToken);
                // With ??, the start already found is kept, and only a missing start is filled
                // from the folder changes. The end moves to the last folder change when there is
                // one. For example, source changes A..B and no folder changes keep the range A..B.
                RangeStart = (RangeStart ?? folderChanges.FirstOrDefault()?.ChangeId);
                RangeEnd = (folderChanges.LastOrDefault()?.ChangeId ?? RangeEnd);
                int num3;
                // With no folder changes, the previous LastEntityId is kept rather than reset to
                // 0.
                if (!folderChanges.Any<Change>())
                {
                    num3 = LastEntityId;
                }
                else
                {
                    num3 = folderChanges.Max((Change o) => o.EntityId);
                }
                LastEntityId = num3;
                folderChanges.Each(OnChange);
                // This scope times the wait on the source reader. It is closed when a batch
                // arrives and reopened after the batch has been handed off.
                IDisposable ActivityScope = Profiler.Task(StringResources.ReadString(7070), null);
                Task copyTask = null;
                try
                {
                    // For example, 4500 activities arrive as batches of 2000, 2000 and 500.
                    foreach (SourceActivity[] batch in this.sourceDatabaseReader.EnumerateActivities(Source.TimelineId, CancelToken).Batch(2000))
                    {
                        ActivityScope.Dispose();
                        ActivityScope = null;
                        using (Profiler.Task(StringResources.ReadString(7097), null))
                        {
                            // BuildChangeLog must return at least one change per batch, because
                            // First, Last and Max throw on an empty array.
                            Change[] batchChanges = this.BuildChangeLog(Source.TypeName, Timeline.Schema, batch, FolderIdMap, GroupIdMap, GroupListIdMap, NameById, IdByName, GroupListIdByKey, ActivityEntityIdMap, RangeEnd, LastEntityId, CancelToken);
                            if (RangeStart == null)
                            {
                                RangeStart = batchChanges.First<Change>().ChangeId;
                            }
                            RangeEnd = batchChanges.Last<Change>().ChangeId;
                            LastEntityId = batchChanges.Max((Change o) => o.EntityId);
                            batchChanges.Each(OnChange);
                        }
                        using (Profiler.Task(StringResources.ReadString(7124), null))
                        {
                            // Waiting for the previous copy before starting another keeps at most
                            // one copy running and keeps copies in batch order.
                            if (copyTask != null)
                            {
                                await copyTask.ConfigureAwait(false);
                            }
                        }
                        // The copy overlaps with reading and building the next batch.
                        copyTask = Task.Run(() => Collector.CopyChangesAsync(), CancelToken);
                        ActivityScope = Profiler.Task(StringResources.ReadString(7070), null);
                    }
                }
                finally
                {
                    // The scope is null while a batch is being processed, so it is disposed here
                    // only if the loop ended or threw while waiting on the reader.
                    ActivityScope?.Dispose();
                }
                using (Profiler.Task(StringResources.ReadString(7124), null))
                {
                    // This wait covers the last batch's copy. copyTask stays null when there were
                    // no activities.
                    if (copyTask != null)
                    {
                        await copyTask.ConfigureAwait(false);
                    }
                }
                using (Profiler.Task(StringResources.ReadString(7157), null))
                {
                    // Writes whatever is still queued, starting from the collector's last content
                    // id. Item1 is taken as the new last content id.
                    LastContentId = (await this.WriteChangesAsync(Transaction, PendingChanges, Collector.LastContentId, ChangeLogStore.ContentSize, ChangeLogStore.ChangeLog.ChangeLogKey, true, CancelToken).ConfigureAwait(false)).Item1;
                }
                // Reporting ItemCount marks this timeline as complete.
                ReportProgress(ItemCount);
                // RangeStart stays null only when no step produced any change, and in that case
                // the committed range and entity id are left as they were.
                if (RangeStart != null)
                {
                    ChangeLog changeLog = ChangeLogStore.ChangeLog;
                    // The rebuilt change log keeps its key, ContinuesFrom, lock key and timestamp.
                    // Only the range and the last entity id change.
                    SqlChangeLog arg = new SqlChangeLog(ChangeLog.CreateFromValues(changeLog.ChangeLogKey, new RandomSequenceRange(RangeStart, RangeEnd), changeLog.ContinuesFrom, LastEntityId, changeLog.ChangeLogLockKey, changeLog.Timestamp), ChangeLogStore.ContentSize);
                    ChangeLogStore = await this.targetCoreDatabase.UpdateChangeLogAsync(Transaction, arg, CancelToken).ConfigureAwait(false);
                }
                // The sequence is stored only when the write reported a positive last content id.
                if (LastContentId > 0)
                {
                    // The sequence name is built by formatting the change log key into a stored
                    // pattern.
                    await this.targetCoreDatabase.SetSequenceAsync(Transaction, string.Format(StringResources.ReadString(7182), ChangeLogStore.ChangeLog.ChangeLogKey), LastContentId, CancelToken).ConfigureAwait(false);
                }
                // EntityKeys holds whatever the collector added while changes were collected.
                return Tuple.Create<ChangeLog, EntityKeyItem[]>(ChangeLogStore.ChangeLog, EntityKeys.ToArray());
            }
        }
    }
}
