using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Brings named indexes up to date by feeding them the change log's changes in batches after
    /// the last one they took in; one update runs at a time per index.
    /// </summary>
    public class TimelineIndexService : ITimelineIndexService
    {
        private const int BatchSize = 1000;

        private readonly IChangeLogIndexDatabase _changeLogIndexDatabase;
        private readonly ITimelineDatabase _timelineDatabase;
        private readonly Dictionary<string, IChangeLogIndexUpdater> _updatersByName;
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new ConcurrentDictionary<string, SemaphoreSlim>();

        public TimelineIndexService(IChangeLogIndexDatabase changeLogIndexDatabase, ITimelineDatabase timelineDatabase, IEnumerable<IChangeLogIndexUpdater> updaters)
        {
            _changeLogIndexDatabase = changeLogIndexDatabase;
            _timelineDatabase = timelineDatabase;
            _updatersByName = updaters.ToDictionary(u => u.IndexName);
        }

        public async Task<ChangeLogIndex> UpdateIndexAsync(string changeLogKey, ChangeLogSchema schema, string indexName, int? maxSequence, CancellationToken cancellationToken)
        {
            IChangeLogIndexUpdater updater;
            if (!_updatersByName.TryGetValue(indexName, out updater))
                throw new ArgumentException("Unknown change log index: " + indexName, nameof(indexName));

            var indexLock = _locks.GetOrAdd(changeLogKey + "/" + indexName, _ => new SemaphoreSlim(1, 1));
            await indexLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var index = await _changeLogIndexDatabase.GetChangeLogIndexAsync(changeLogKey, indexName, cancellationToken).ConfigureAwait(false)
                            ?? ChangeLogIndex.CreateNew(changeLogKey, indexName, null, null);
                var changeLog = await _timelineDatabase.GetChangeLogAsync(changeLogKey, cancellationToken).ConfigureAwait(false);
                if (changeLog?.CommitedRange == null)
                    return index;

                var toSequence = Math.Min(maxSequence ?? changeLog.CommitedRange.To.Sequence, changeLog.CommitedRange.To.Sequence);
                var fromSequence = Math.Max((index.LastIndexedChangeId?.Sequence ?? 0) + 1, changeLog.CommitedRange.From.Sequence);
                while (fromSequence <= toSequence)
                {
                    var changes = await _timelineDatabase.GetChangesAsync(changeLogKey, fromSequence, toSequence, BatchSize, cancellationToken).ConfigureAwait(false);
                    if (changes.Length == 0)
                        break;
                    index = await updater.UpdateAsync(index.AddIndexedChanges(changes.First().ChangeId, changes.Last().ChangeId), schema, changes, cancellationToken).ConfigureAwait(false);
                    fromSequence = changes.Last().ChangeId.Sequence + 1;
                }
                return index;
            }
            finally
            {
                indexLock.Release();
            }
        }

        public Task<ChangeLogIndex> GetIndexAsync(string changeLogKey, string indexName, CancellationToken cancellationToken)
        {
            return _changeLogIndexDatabase.GetChangeLogIndexAsync(changeLogKey, indexName, cancellationToken);
        }

        /// <summary>
        /// True when the change log holds changes, up to maxSequence, that the index has not
        /// taken in.
        /// </summary>
        public bool ShouldUpdateIndex(ChangeLogIndex index, ChangeLog changeLog, int? maxSequence)
        {
            if (changeLog?.CommitedRange == null)
                return false;
            var toSequence = Math.Min(maxSequence ?? changeLog.CommitedRange.To.Sequence, changeLog.CommitedRange.To.Sequence);
            return (index?.LastIndexedChangeId?.Sequence ?? 0) < toSequence;
        }

        /// <summary>
        /// Deletes the indexes of change logs that no longer exist.
        /// </summary>
        public async Task CollectIndexGarbageAsync(CancellationToken cancellationToken)
        {
            var changeLogKeys = new HashSet<string>(await _timelineDatabase.GetChangeLogKeysAsync(cancellationToken).ConfigureAwait(false));
            foreach (var index in await _changeLogIndexDatabase.GetChangeLogIndexesAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!changeLogKeys.Contains(index.ChangeLogKey))
                    await _changeLogIndexDatabase.DeleteChangeLogIndexAsync(index.ChangeLogKey, index.IndexName, index.Timestamp, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
