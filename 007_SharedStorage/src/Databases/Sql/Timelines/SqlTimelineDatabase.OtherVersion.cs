/*
 * Reads timelines through a cache plus SQL, lists change-log tables and subscriptions, and writes
 * timeline entity-source map rows. GetTimelinesAsync keeps cached timelines whose stored timestamp
 * still matches or whose cache age is under a limit. It loads every other timeline in batches and
 * assembles it from several SQL result sets. The cache is refreshed only when the queryable is a
 * plain connection. Entity-source writes insert new rows in one statement, then update the
 * existing rows one at a time inside the caller's transaction.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    using Dto;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using DocumentDb;
    using Oblatix.CyveTor.Shared.Helpers;
    using Shared.Storage.Timelines;
    using Shared.Storage.Timelines.ChangeLogs;

    public partial class SqlTimelineDatabase : ITimelineDatabase
    {
        public async Task<Timeline[]> GetTimelinesAsync(DocumentQuery query, IDatabaseQueryable queryable, TimeSpan metadataAge, CancellationToken cancellationToken)
        {
            using (query.Measures.TimelineQueryMeasures.GetTimelines.CreateLogScope())
            {
                // Elapsed time on this stopwatch is stored as each refreshed entry's age, so
                // freshly loaded entries start with an age of roughly how long this call has
                // taken.
                var timelineAgeStopwatch = Stopwatch.StartNew();
                cancellationToken.ThrowIfCancellationRequested();
                var timelineTimestamps = await GetDocumentTimestampsAsync(query, queryable, cancellationToken).ConfigureAwait(false);
                // A missing cache entry fails both tests: comparing a timestamp with null is
                // false, and a null age compared with metadataAge is false. Only real hits
                // survive, keyed by the cached document's TimelineKey.
                var result = timelineTimestamps
                    .Select(m => new { Metadata = m, CachedTimelineEntry = _timelineCache.GetEntry(m.Id) })
                    .Where(x => x.Metadata.Timestamp.Equals(x.CachedTimelineEntry?.Document.Timestamp.Format(), StringComparison.OrdinalIgnoreCase) ||
                                x.CachedTimelineEntry?.Age < metadataAge)
                    .ToDictionary(x => x.CachedTimelineEntry.Document.TimelineKey, x => x.CachedTimelineEntry.Document);
                // Every metadata Id not already present as a result key is reloaded from the
                // database, whether the entry was missing, stale or too old.
                var timelineKeysToLoad = timelineTimestamps
                    .Where(m => !result.ContainsKey(m.Id))
                    .Select(m => m.Id)
                    .ToArray();

                // For example, 250 keys become batches of 100, 100 and 50, and each batch issues
                // its own set of queries.
                foreach (var timelineKeys in timelineKeysToLoad.CreateArrays(100))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var timelines = await _timelineDb.GetTimelinesAsync(timelineKeys, queryable, cancellationToken).ConfigureAwait(false);
                    // The change logs referenced by each timeline are collected so that a single
                    // GetChangeLogsAsync call per batch can fetch them all after duplicates are
                    // removed.
                    var changeLogDtosByTimeline = timelines.ToDictionary(t => t, t => EnumerateTimelineChangeLogs(t).ToArray());
                    var changeLogKeys = changeLogDtosByTimeline
                        .SelectMany(kv => kv.Value)
                        .Select(cl => cl.ChangeLogKey)
                        .Distinct()
                        .ToArray();

                    var timelineKeysQuery = new DocumentQuery();
                    // The property name is the literal "timelineKeys", which the provider's SQL
                    // builders receive together with the batch keys.
                    timelineKeysQuery.Properties[nameof(timelineKeys)] = timelineKeys;
                    // ToDictionary throws if two rows share a TimelineKey. Timelines without a row
                    // get null through GetValueOrDefault below.
                    var deviceUpdateStateByTimelineKey = (await queryable.EnumerateDeviceUpdateStateAsync(_timelineDatabaseProvider.GetDeviceUpdateStatesSql(timelineKeysQuery), cancellationToken).ConfigureAwait(false))
                        .ToDictionary(s => s.TimelineKey);
                    var timelineLastUpdateByTimelineKey = (await queryable.GetTimelineLastUpdatesAsync(_timelineDatabaseProvider.GetTimelineLastUpdatesSql(timelineKeysQuery), cancellationToken).ConfigureAwait(false))
                        .ToDictionary(s => s.TimelineKey);
                    var timelinePropertiesByTimelineKey = (await queryable.EnumerateTimelinePropertiesAsync(_timelineDatabaseProvider.GetTimelinePropertiesSql(timelineKeysQuery), cancellationToken).ConfigureAwait(false))
                        .GroupBy(p => p.TimelineKey)
                        .ToDictionary(g => g.Key, g => g.ToArray());
                    var changeLogs = (await _timelineDb.GetChangeLogsAsync(changeLogKeys, queryable, cancellationToken).ConfigureAwait(false))
                        .Select(c => c.ChangeLog)
                        .ToDictionary(cl => cl.ChangeLogKey);

                    // Timelines with no last-update row are dropped and are neither returned nor
                    // cached. The others are built from their device state, last update, change
                    // logs and properties.
                    timelines
                        .Where(t => timelineLastUpdateByTimelineKey.ContainsKey(t.TimelineKey))
                        .Select(t => t.CreatTimeline(deviceUpdateStateByTimelineKey.GetValueOrDefault(t.TimelineKey), timelineLastUpdateByTimelineKey[t.TimelineKey], changeLogs, timelinePropertiesByTimelineKey.GetValueOrDefault(t.TimelineKey)))
                        .Apply(timeline =>
                        {
                            // Add throws if the key is already present in the result.
                            result.Add(timeline.TimelineKey, timeline);

                            // db can't be updated when queryable is within transaction
                            if (queryable is IDatabaseConnection)
                                _timelineCache.Update(timeline, timelineAgeStopwatch.Elapsed);
                        });
                }
                return result.Values.ToArray();
            }
        }

        public async Task<string[]> GetChangeLogTablesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Runs with no parameters and takes the first column of each row; values that are not
            // strings become null.
            return connection.EnumerateValues(_timelineDatabaseProvider.GetChangeLogTablesSql(), new DbQueryParameter[0])
                .Select(r => r[0] as string)
                .ToArray();
        }
        
        public async Task<TimelineSubscription[]> GetTimelineSubscriptionsAsync(DocumentQuery query, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            var subscriptionDtos = await connection.EnumerateTimelineSubscriptionDtosAsync(_timelineDatabaseProvider.GetTimelineSubscriptionsSql(query), cancellationToken).ConfigureAwait(false);
            return subscriptionDtos.Select(s => s.GetTimelineSubscription()).ToArray();
        }
        
        public async Task CreateTimelineEntitySourcesAsync(EntitySourceMapEntry[] entitySourceCreates, EntitySourceMapEntry[] entitySourceUpdates, IDatabaseTransaction transaction, string publicChangeLogKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // All creates go into one insert statement with the four columns in this order.
            var sql = _timelineDatabaseProvider.GetAttachInsertSql(_timelineDatabaseProvider.Timeline, _timelineDatabaseProvider.TimelineEntitySourceMap, entitySourceCreates.Select(c => DbRow.Create(c.EntityTypeId, c.EntitySourceId, c.EntityId, c.CurrentChangeSequence)), "EntityTypeId", "EntitySourceId", "EntityId", "CurrentChangeSequence");
            // The statement runs with a one-day timeout.
            await transaction.ExecuteNonQueryAsync(sql, TimeSpan.FromDays(1), cancellationToken).ConfigureAwait(false);
            foreach (var m in entitySourceUpdates)
            {
                // An update affecting zero rows throws at once, leaving the remaining updates
                // unapplied. Rolling back the transaction is left to the caller.
                if (await _timelineDb.UpdateTimelineEntitySourceAsync(m, transaction, cancellationToken).ConfigureAwait(false) == 0)
                    throw new Exception("Failed to update '" + nameof(_timelineDatabaseProvider.TimelineEntitySourceMap) + "'");
            }
        }
    }
}
