using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.DocumentCaching;
using Shared.Storage.DocumentDb;
using Shared.Storage.Sequences;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>
    /// Timelines, change logs, subscriptions and history entries are documents; the changes of a
    /// change log are JSON content rows in its own tables, each row holding the changes of one
    /// window of sequences and found through a change row keyed by its last sequence.
    /// </summary>
    public partial class SqlTimelineDatabase : ITimelineDatabase
    {
        private const int DefaultContentSize = 100;
        private const int QueryBatchSize = 100;

        private static readonly JsonSerializerSettings ContentSerializerSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly ISqlDatabaseProvider _databaseProvider;
        private readonly ISqlDatabase _database;
        private readonly ISqlTimelineDatabaseProvider _timelineDatabaseProvider;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ChangeLogCache _changeLogCache;
        private readonly ChangeLogContentCache _changeLogContentCache = new ChangeLogContentCache();
        private readonly ISqlSequence _sequence;
        private readonly TimestampedDocumentWithAgeCache<Timeline> _timelineCache;
        private readonly Dictionary<string, Stopwatch> _garbageTablesWithAge = new Dictionary<string, Stopwatch>(StringComparer.OrdinalIgnoreCase);

        public SqlTimelineDatabase(
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            ISqlDatabaseProvider databaseProvider,
            ISqlTimelineDatabaseProvider timelineDatabaseProvider,
            SqlDocumentDatabase documentDatabase,
            ChangeLogCache changeLogCache,
            ISqlSequence sequence,
            TimestampedDocumentWithAgeCache<Timeline> timelineCache)
        {
            _databaseProvider = databaseProvider;
            _database = databaseProvider.GetDatabase(timelineDatabaseProvider.ConnectionString);
            _timelineDatabaseProvider = timelineDatabaseProvider;
            _documentDatabase = documentDatabase;
            _changeLogCache = changeLogCache;
            _sequence = sequence;
            _timelineCache = timelineCache;

            Func<string, string> nextTimestamp = t => RandomSequence.Parse(t).Next().Format();
            _documentDatabase.Configure(DocumentConfiguration.Create<TimelineDto>()
                .SetDocumentType("Timeline")
                .SetId(x => x.TimelineKey, false)
                .SetKey(x => x.SingleInstanceKey, false)
                .DisableSequence()
                .DoNotSerialize(x => x.Timestamp)
                .SetComputedTimestamp(x => x.Timestamp, nextTimestamp)
                .SetUpdateDocumentMetadata((dto, meta) =>
                {
                    dto.TimelineKey = meta.Id;
                    dto.SingleInstanceKey = meta.Key;
                    dto.Timestamp = meta.Timestamp;
                    return dto;
                }));
            _documentDatabase.Configure(DocumentConfiguration.Create<ChangeLogDto>()
                .SetDocumentType("ChangeLog")
                .SetId(x => x.ChangeLogKey, false)
                .DisableSequence()
                .DoNotSerialize(x => x.Timestamp)
                .SetComputedTimestamp(x => x.Timestamp, nextTimestamp)
                .SetUpdateDocumentMetadata((dto, meta) =>
                {
                    dto.ChangeLogKey = meta.Id;
                    dto.Timestamp = meta.Timestamp;
                    return dto;
                }));
            _documentDatabase.Configure(DocumentConfiguration.Create<TimelineSubscriptionDto>()
                .SetDocumentType("TimelineSubscription")
                .SetId(x => x.SubscriptionKey, false)
                .SetComputedKey(x => TimelineSubscriptionDto.GetKey(x.SubscriptionName, x.TimelinePublishKey))
                .DisableSequence()
                .SetUpdatedUtcTime(x => x.UpdatedUtcTime, false)
                .DoNotSerialize(x => x.Timestamp)
                .SetComputedTimestamp(x => x.Timestamp, nextTimestamp)
                .SetUpdateDocumentMetadata((dto, meta) =>
                {
                    dto.SubscriptionKey = meta.Id;
                    dto.UpdatedUtcTime = meta.UpdatedUtcTime;
                    dto.Timestamp = meta.Timestamp;
                    return dto;
                }));
            _documentDatabase.Configure(DocumentConfiguration.Create<TimelineHistoryEntryDto>()
                .SetDocumentType("TimelineHistoryEntry")
                .SetId(x => x.TimelineHistoryEntryId, false)
                .SetUpdatedUtcTime(x => x.CreatedUtcTime, false)
                .DoNotSerialize(x => x.Timestamp)
                .SetComputedTimestamp(x => x.Timestamp, nextTimestamp)
                .SetUpdateDocumentMetadata((dto, meta) =>
                {
                    dto.TimelineHistoryEntryId = int.Parse(meta.Id);
                    dto.CreatedUtcTime = meta.UpdatedUtcTime;
                    dto.Timestamp = meta.Timestamp;
                    return dto;
                }));
        }

        public async Task<string> GetServerInfoAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await connection.ExecuteScalarAsync(_databaseProvider.GetServerInfoSql(), cancellationToken).ConfigureAwait(false)).AsString();
        }

        // Timelines

        public async Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return await GetTimelineAsync(connection, timelineKey, cancellationToken).ConfigureAwait(false);
        }

        public async Task<Timeline> GetTimelineBySingleInstanceKeyAsync(string singleInstanceKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await GetTimelinesAsync(connection, DocumentQuery.All.WithKeys(singleInstanceKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }

        public async Task<RandomSequence> GetTimelineTimestampAsync(string timelineKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var metadata = await _documentDatabase.GetMetadataAsync<TimelineDto>(connection, DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
                return RandomSequence.Parse(metadata.SingleOrDefault()?.Timestamp);
            }
        }

        /// <summary>
        /// Timelines whose stored timestamp matches the cached copy are served from the cache.
        /// </summary>
        public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var metadata = await _documentDatabase.GetMetadataAsync<TimelineDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false);
                var timelines = new List<Timeline>();
                var keysToLoad = new List<string>();
                foreach (var m in metadata)
                {
                    var cached = _timelineCache.Get(m.Id);
                    if (cached != null && cached.Timestamp?.Format() == m.Timestamp)
                        timelines.Add(cached);
                    else
                        keysToLoad.Add(m.Id);
                }
                foreach (var keys in keysToLoad.Batch(QueryBatchSize))
                {
                    var loaded = await GetTimelinesAsync(connection, DocumentQuery.All.WithIds(keys), cancellationToken).ConfigureAwait(false);
                    loaded.Each(t => _timelineCache.Update(t, null));
                    timelines.AddRange(loaded);
                }
                return timelines.ToArray();
            }
        }

        public async Task<string[]> GetTimelineKeysAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _documentDatabase.GetMetadataAsync<TimelineDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false)).Select(m => m.Id).ToArray();
        }

        public async Task<Timeline[]> GetTimelinesAsync(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            var dtos = await _documentDatabase.GetAsync<TimelineDto>(queryable, query, cancellationToken).ConfigureAwait(false);
            var changeLogs = await GetChangeLogsAsync(queryable, dtos.SelectMany(d => d.GetChangeLogKeys()).Distinct(), cancellationToken).ConfigureAwait(false);
            return dtos.Select(d => d.CreateTimeline(changeLogs.ToDictionary(kv => kv.Key, kv => kv.Value.ChangeLog))).ToArray();
        }

        /// <summary>
        /// Change logs are written first, so the timeline document records their new timestamps;
        /// a timeline changed since currentTimeline was read fails the whole save with
        /// DBConcurrencyException.
        /// </summary>
        public async Task<Timeline> SaveTimelineAsync(Timeline currentTimeline, Timeline updatedTimeline, IDictionary<string, Change[]> changesToAddByChangeLogKey,
            EntitySourceMapEntry[] entitySourceMapCreates, EntitySourceMapEntry[] entitySourceMapUpdates, TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken)
        {
            var savedChangeLogs = new List<SqlChangeLog>();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var changeLog in EnumerateTimelineChangeLogs(updatedTimeline).ToArray())
                {
                    Change[] changes;
                    changesToAddByChangeLogKey.TryGetValue(changeLog.ChangeLogKey, out changes);
                    var currentChangeLog = currentTimeline == null ? null : EnumerateTimelineChangeLogs(currentTimeline).FirstOrDefault(cl => cl.ChangeLogKey == changeLog.ChangeLogKey);
                    if ((changes == null || changes.Length == 0) && changeLog.Timestamp != null && Equals(changeLog, currentChangeLog))
                        continue;

                    var sqlChangeLog = await SaveChangeLogAsync(transaction, changeLog, changes ?? new Change[0], cancellationToken).ConfigureAwait(false);
                    updatedTimeline = updatedTimeline.UpdateChangeLog(sqlChangeLog.ChangeLog);
                    savedChangeLogs.Add(sqlChangeLog);
                }

                if (entitySourceMapCreates.Length > 0)
                    await transaction.InsertRowsAsync(_timelineDatabaseProvider.EntitySourceMapTable(updatedTimeline.PublicChangeLogKey),
                        entitySourceMapCreates.Select(e => DbRow.Create((int)e.EntityTypeId, e.EntitySourceId, e.EntityId, e.CurrentChangeSequence)).ToArray(), cancellationToken).ConfigureAwait(false);
                foreach (var entry in entitySourceMapUpdates)
                {
                    await transaction.ExecuteNonQueryAsync(_timelineDatabaseProvider.UpdateEntitySourceMapEntrySql(updatedTimeline.PublicChangeLogKey), new[]
                    {
                        DbQueryParameter.Create("CurrentChangeSequence", entry.CurrentChangeSequence),
                        DbQueryParameter.Create("EntityTypeId", (int)entry.EntityTypeId),
                        DbQueryParameter.Create("EntitySourceId", entry.EntitySourceId)
                    }, cancellationToken).ConfigureAwait(false);
                }

                var dto = TimelineDto.CreateFrom(updatedTimeline);
                dto.Timestamp = currentTimeline?.Timestamp?.Format();
                dto = currentTimeline == null
                    ? await _documentDatabase.CreateAsync(transaction, dto, cancellationToken).ConfigureAwait(false)
                    : await _documentDatabase.UpdateAsync(transaction, dto, cancellationToken).ConfigureAwait(false);
                updatedTimeline = updatedTimeline.SetTimestamp(RandomSequence.Parse(dto.Timestamp));

                if (timelineHistoryEntry != null)
                    await CreateTimelineHistoryEntryAsync(transaction, timelineHistoryEntry, cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }

            savedChangeLogs.ForEach(cl => _changeLogCache.UpdateChangeLog(cl));
            _timelineCache.Update(updatedTimeline, null);
            return updatedTimeline;
        }

        /// <summary>
        /// The timeline's change logs go with it.
        /// </summary>
        public async Task DeleteTimelineAsync(string timelineKey, RandomSequence timestamp, TimelineHistoryEntry timelineHistoryEntry, CancellationToken cancellationToken)
        {
            string[] changeLogKeys;
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var dto = (await _documentDatabase.GetAsync<TimelineDto>(transaction, DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                if (dto == null || await _documentDatabase.DeleteAsync<TimelineDto>(transaction, DocumentQuery.All.WithIds(timelineKey).WithTimestamp(timestamp?.Format()), cancellationToken).ConfigureAwait(false) == 0)
                    throw new DBConcurrencyException("Timeline not deleted: " + timelineKey);

                changeLogKeys = dto.GetChangeLogKeys().ToArray();
                foreach (var changeLog in (await GetChangeLogsAsync(transaction, changeLogKeys, cancellationToken).ConfigureAwait(false)).Values)
                {
                    await DeleteChangeLogEntryAsync(transaction, changeLog.ChangeLog.ChangeLogKey, changeLog.ChangeLog.Timestamp, cancellationToken).ConfigureAwait(false);
                    await DropChangeLogTablesAsync(transaction, changeLog.ChangeLog.ChangeLogKey, cancellationToken).ConfigureAwait(false);
                }

                if (timelineHistoryEntry != null)
                    await CreateTimelineHistoryEntryAsync(transaction, timelineHistoryEntry, cancellationToken).ConfigureAwait(false);

                transaction.Commit();
            }
            changeLogKeys.Each(_changeLogCache.Remove);
            _timelineCache.Delete(timelineKey, null);
        }

        // Change logs

        public async Task<string[]> GetChangeLogKeysAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _documentDatabase.GetMetadataAsync<ChangeLogDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false)).Select(m => m.Id).ToArray();
        }

        public async Task<ChangeLog> GetChangeLogAsync(string changeLogKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await GetChangeLogsAsync(connection, new[] { changeLogKey }, cancellationToken).ConfigureAwait(false)).Values.SingleOrDefault()?.ChangeLog;
        }

        public async Task<ChangeLog> SaveChangeLogAsync(ChangeLog changeLog, Change[] changesToAdd, CancellationToken cancellationToken)
        {
            SqlChangeLog sqlChangeLog;
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                sqlChangeLog = await SaveChangeLogAsync(transaction, changeLog, changesToAdd ?? new Change[0], cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
            _changeLogCache.UpdateChangeLog(sqlChangeLog);
            return sqlChangeLog.ChangeLog;
        }

        public async Task DeleteChangeLogAsync(string changeLogKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                await DeleteChangeLogEntryAsync(transaction, changeLogKey, timestamp, cancellationToken).ConfigureAwait(false);
                await DropChangeLogTablesAsync(transaction, changeLogKey, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
            _changeLogCache.Remove(changeLogKey);
        }

        public async Task<Change[]> GetChangesAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            fromSequence = Math.Max(fromSequence, 1);
            if (maxChangeCount <= 0 || fromSequence > toSequence)
                return new Change[0];
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var calculator = await GetContentSequenceCalculatorAsync(connection, changeLogKey, cancellationToken).ConfigureAwait(false);
                var changes = new List<Change>();
                foreach (var changeRow in GetChangeRows(connection, changeLogKey, calculator, calculator.GetContentIndexBySequence(fromSequence), calculator.GetContentIndexBySequence(toSequence), cancellationToken))
                {
                    foreach (var change in GetChanges(connection, changeLogKey, changeRow.ContentId, _changeLogContentCache, cancellationToken))
                    {
                        if (change.ChangeId.Sequence < fromSequence || change.ChangeId.Sequence > toSequence)
                            continue;
                        changes.Add(change);
                        if (changes.Count == maxChangeCount)
                            return changes.ToArray();
                    }
                }
                return changes.ToArray();
            }
        }

        public async Task<Change[]> GetChangesAsync(string changeLogKey, IEnumerable<int> sequences, CancellationToken cancellationToken)
        {
            var wanted = new HashSet<int>(sequences);
            if (wanted.Count == 0)
                return new Change[0];
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var calculator = await GetContentSequenceCalculatorAsync(connection, changeLogKey, cancellationToken).ConfigureAwait(false);
                return wanted
                    .Select(calculator.GetContentIndexBySequence)
                    .Distinct()
                    .SelectMany(index => GetChangeRows(connection, changeLogKey, calculator, index, index, cancellationToken))
                    .SelectMany(row => GetChanges(connection, changeLogKey, row.ContentId, _changeLogContentCache, cancellationToken))
                    .Where(c => wanted.Contains(c.ChangeId.Sequence))
                    .OrderBy(c => c.ChangeId.Sequence)
                    .ToArray();
            }
        }

        public async Task<Dictionary<string, Change>> GetChangesAsync(Timeline timeline, byte entityTypeId, IEnumerable<string> entitySourceIds, CancellationToken cancellationToken)
        {
            var sequenceBySourceId = new Dictionary<string, int>();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var sourceIdBatch in entitySourceIds.Batch(QueryBatchSize))
                {
                    var parameters = sourceIdBatch.Select((id, i) => DbQueryParameter.Create("EntitySourceId" + i, id)).ToArray();
                    connection.EnumerateValues(_timelineDatabaseProvider.GetEntitySourceMapChangeIdsSql(timeline.PublicChangeLogKey, parameters.Select(p => p.Name)),
                            parameters.Append(DbQueryParameter.Create("EntityTypeId", (int)entityTypeId)).ToArray())
                        .Each(r => sequenceBySourceId[r[0].AsString()] = r[1].AsInt32());
                }
            }
            var changeBySequence = (await GetChangesAsync(timeline.PublicChangeLogKey, sequenceBySourceId.Values, cancellationToken).ConfigureAwait(false))
                .ToDictionary(c => c.ChangeId.Sequence);
            return sequenceBySourceId
                .Where(kv => changeBySequence.ContainsKey(kv.Value))
                .ToDictionary(kv => kv.Key, kv => changeBySequence[kv.Value]);
        }

        public async Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey, int fromSequence, int toSequence, int maxChangeCount, CancellationToken cancellationToken)
        {
            return (await GetChangesAsync(changeLogKey, fromSequence, toSequence, maxChangeCount, cancellationToken).ConfigureAwait(false)).Select(c => c.ChangeId).ToArray();
        }

        public async Task<RandomSequence[]> GetChangeIdsAsync(string changeLogKey, IEnumerable<int> sequences, CancellationToken cancellationToken)
        {
            return (await GetChangesAsync(changeLogKey, sequences, cancellationToken).ConfigureAwait(false)).Select(c => c.ChangeId).ToArray();
        }

        public Task<Dictionary<int, string>> GetEntitySourceIdsAsync(string changeLogKey, string entityType, int[] entityIds, CancellationToken cancellationToken)
        {
            return GetEntitySourceIdMapAsync(entityIds, entityType, changeLogKey, cancellationToken);
        }

        // Subscriptions

        public async Task<TimelineSubscription[]> GetSubscriptionsAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _documentDatabase.GetAsync<TimelineSubscriptionDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                    .Select(d => d.CreateTimelineSubscription()).ToArray();
        }

        public async Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _documentDatabase.GetAsync<TimelineSubscriptionDto>(connection, DocumentQuery.All.WithKeys(TimelineSubscriptionDto.GetKey(subscriptionName, timelinePublishKey)), cancellationToken).ConfigureAwait(false))
                    .SingleOrDefault().CreateTimelineSubscription();
        }

        /// <summary>
        /// A name holds one subscription per publish key; asking again for the same timeline
        /// returns the existing one.
        /// </summary>
        public async Task<TimelineSubscription> CreateSubscriptionAsync(string subscriptionKey, string subscriptionName, string timelineKey, string timelinePublishKey, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var dto = (await _documentDatabase.GetAsync<TimelineSubscriptionDto>(transaction, DocumentQuery.All.WithKeys(TimelineSubscriptionDto.GetKey(subscriptionName, timelinePublishKey)), cancellationToken).ConfigureAwait(false))
                    .SingleOrDefault();
                if (dto != null && dto.TimelineKey != timelineKey)
                    throw new InvalidOperationException($"Subscription '{subscriptionName}' to '{timelinePublishKey}' exists for another timeline.");
                if (dto == null)
                {
                    dto = await _documentDatabase.CreateAsync(transaction, new TimelineSubscriptionDto
                    {
                        SubscriptionKey = subscriptionKey,
                        SubscriptionName = subscriptionName,
                        TimelineKey = timelineKey,
                        TimelinePublishKey = timelinePublishKey
                    }, cancellationToken).ConfigureAwait(false);
                }
                transaction.Commit();
                return dto.CreateTimelineSubscription();
            }
        }

        public async Task<RandomSequence> UpdateSubscriptionAsync(string subscriptionKey, RandomSequence newPosition, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var dto = (await _documentDatabase.GetAsync<TimelineSubscriptionDto>(transaction, DocumentQuery.All.WithIds(subscriptionKey), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
                if (dto == null)
                    throw new InvalidOperationException("Subscription not found: " + subscriptionKey);
                if (dto.Timestamp != timestamp?.Format())
                    throw new DBConcurrencyException("Subscription was changed: " + subscriptionKey);
                dto.SubscriptionPosition = newPosition?.Format();
                dto = await _documentDatabase.UpdateAsync(transaction, dto, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return RandomSequence.Parse(dto.Timestamp);
            }
        }

        public async Task DeleteSubscriptionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                if (await _documentDatabase.DeleteAsync<TimelineSubscriptionDto>(transaction, DocumentQuery.All.WithIds(subscriptionKey).WithTimestamp(timestamp?.Format()), cancellationToken).ConfigureAwait(false) == 0)
                    throw new DBConcurrencyException("Subscription not deleted: " + subscriptionKey);
                transaction.Commit();
            }
        }

        // Timeline history

        public async Task DeleteOldTimelineHistoryEntriesAsync(int maxKeepCount, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var oldIds = (await _documentDatabase.GetMetadataAsync<TimelineHistoryEntryDto>(transaction, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                    .Select(m => int.Parse(m.Id))
                    .OrderByDescending(id => id)
                    .Skip(maxKeepCount)
                    .Select(id => id.ToString())
                    .ToArray();
                foreach (var ids in oldIds.Batch(QueryBatchSize))
                    await _documentDatabase.DeleteAsync<TimelineHistoryEntryDto>(transaction, DocumentQuery.All.WithIds(ids), cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }

        public async Task<TimelineHistoryEntry[]> GetTimelineHistoryAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _documentDatabase.GetAsync<TimelineHistoryEntryDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                    .OrderBy(d => d.TimelineHistoryEntryId)
                    .Select(d => d.CreateTimelineHistoryEntry())
                    .ToArray();
        }

        private Task<TimelineHistoryEntryDto> CreateTimelineHistoryEntryAsync(IDatabaseTransaction transaction, TimelineHistoryEntry entry, CancellationToken cancellationToken)
        {
            return _documentDatabase.CreateAsync(transaction, new TimelineHistoryEntryDto
            {
                TimelineKey = entry.TimelineKey,
                TimelinePublishKey = entry.TimelinePublishKey,
                EventType = entry.EventType,
                EventDetails = entry.EventDetails,
                Environment = entry.Environment
            }, cancellationToken);
        }

        // Change log storage

        private static IEnumerable<ChangeLog> EnumerateTimelineChangeLogs(Timeline timeline)
        {
            yield return timeline.PublicChangeLog;
            if (timeline.PrivateChangeLog != null)
                yield return timeline.PrivateChangeLog;
            foreach (var undoChangeLog in timeline.UndoChangeLogs)
                yield return undoChangeLog;
        }

        private async Task<Dictionary<string, SqlChangeLog>> GetChangeLogsAsync(IDatabaseQueryable queryable, IEnumerable<string> changeLogKeys, CancellationToken cancellationToken)
        {
            var changeLogs = new Dictionary<string, SqlChangeLog>();
            foreach (var keys in changeLogKeys.Batch(QueryBatchSize))
            {
                var dtos = await _documentDatabase.GetAsync<ChangeLogDto>(queryable, DocumentQuery.All.WithIds(keys), cancellationToken).ConfigureAwait(false);
                foreach (var dto in dtos)
                    changeLogs[dto.ChangeLogKey] = dto.CreateChangeLog();
            }
            return changeLogs;
        }

        /// <summary>
        /// A change log first saved creates its tables; the changes are added in one content row
        /// per window of sequences, after the change log document, so a stale change log throws
        /// DBConcurrencyException before any row is written.
        /// </summary>
        private async Task<SqlChangeLog> SaveChangeLogAsync(IDatabaseTransaction transaction, ChangeLog changeLog, Change[] changesToAdd, CancellationToken cancellationToken)
        {
            var isNew = changeLog.Timestamp == null;
            if (isNew)
            {
                await transaction.ExecuteScriptAsync(_timelineDatabaseProvider.CreateChangeLogChangeTableSql(changeLog.ChangeLogKey), cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteScriptAsync(_timelineDatabaseProvider.CreateChangeLogContentTableSql(changeLog.ChangeLogKey), cancellationToken).ConfigureAwait(false);
                await transaction.ExecuteScriptAsync(_timelineDatabaseProvider.CreateEntitySourceMapTableSql(changeLog.ChangeLogKey), cancellationToken).ConfigureAwait(false);
            }
            var calculator = isNew
                ? new ContentSequenceCalculator(DefaultContentSize)
                : await GetContentSequenceCalculatorAsync(transaction, changeLog.ChangeLogKey, cancellationToken).ConfigureAwait(false);

            var dto = ChangeLogDto.CreateFrom(new SqlChangeLog(changeLog, calculator.ContentSize));
            dto = isNew
                ? await _documentDatabase.CreateAsync(transaction, dto, cancellationToken).ConfigureAwait(false)
                : await _documentDatabase.UpdateAsync(transaction, dto, cancellationToken).ConfigureAwait(false);

            foreach (var window in changesToAdd.GroupBy(c => calculator.GetContentIndexBySequence(c.ChangeId.Sequence)))
            {
                var changes = window.OrderBy(c => c.ChangeId.Sequence).ToArray();
                var contentId = await CreateContentAsync(transaction, changeLog.ChangeLogKey, new[] { changes }, cancellationToken).ConfigureAwait(false);
                await UpdateChangeRows(transaction, changeLog.ChangeLogKey, new[] { new ChangeRow(changes.Last().ChangeId.Sequence, contentId) }, cancellationToken).ConfigureAwait(false);
            }
            return dto.CreateChangeLog();
        }

        private async Task<ContentSequenceCalculator> GetContentSequenceCalculatorAsync(IDatabaseQueryable queryable, string changeLogKey, CancellationToken cancellationToken)
        {
            var changeLog = _changeLogCache.Get(changeLogKey)
                            ?? (await GetChangeLogsAsync(queryable, new[] { changeLogKey }, cancellationToken).ConfigureAwait(false)).Values.SingleOrDefault();
            if (changeLog == null)
                throw new InvalidOperationException("Change log not found: " + changeLogKey);
            return new ContentSequenceCalculator(changeLog.ContentSize);
        }

        private async Task<int> CreateContentAsync(IDatabaseTransaction transaction, string changeLogKey, Change[][] contents, CancellationToken cancellationToken)
        {
            var contentId = await _sequence.GetNextValueAsync(transaction, ContentIdSequenceName(changeLogKey), 1, false, cancellationToken).ConfigureAwait(false);
            var content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(contents.SelectMany(c => c).ToArray()));
            await transaction.InsertRowsAsync(_timelineDatabaseProvider.ContentTable(changeLogKey), new[] { DbRow.Create(contentId, content) }, cancellationToken).ConfigureAwait(false);
            return contentId;
        }

        /// <summary>
        /// Change rows of the windows fromContentIndex..toContentIndex in sequence order.
        /// </summary>
        private IEnumerable<ChangeRow> GetChangeRows(IDatabaseQueryable queryable, string changeLogKey, ContentSequenceCalculator contentSequenceCalculator, int fromContentIndex, int toContentIndex, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return queryable.EnumerateValues(_timelineDatabaseProvider.GetChangeRows(changeLogKey),
                    DbQueryParameter.Create("FromLastSequence", contentSequenceCalculator.GetFirstSequence(fromContentIndex)),
                    DbQueryParameter.Create("ToLastSequence", contentSequenceCalculator.GetLastSequence(toContentIndex)))
                .Select(r => new ChangeRow(r[0].AsInt32(), r[1].AsInt32()))
                .OrderBy(r => r.LastSequence)
                .ToArray();
        }

        private IEnumerable<Change> GetChanges(IDatabaseQueryable queryable, string changeLogKey, int contentId, ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var changes = changeLogContentCache.Get(changeLogKey, contentId);
            if (changes != null)
                return changes;
            var content = (byte[])queryable.EnumerateValues(_timelineDatabaseProvider.GetContentSql(changeLogKey), DbQueryParameter.Create("ContentId", contentId)).Single()[0];
            changes = JsonConvert.DeserializeObject<Change[]>(Encoding.UTF8.GetString(content), ContentSerializerSettings);
            changeLogContentCache.Add(changeLogKey, contentId, changes);
            return changes;
        }

        /// <summary>
        /// Removes the given change rows and the content only they pointed to, then writes the
        /// replacement rows.
        /// </summary>
        private async Task UpdateChangeRowsAndDeleteUnreferencedContentAsync(IDatabaseTransaction transaction, string changeLogKey, ChangeRow[] changeRowsToUpdate, ChangeRow[] changeRowsToDelete, ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
        {
            foreach (var rows in changeRowsToDelete.Batch(QueryBatchSize))
            {
                var parameters = rows.Select((r, i) => DbQueryParameter.Create("LastSequence" + i, r.LastSequence)).ToArray();
                await transaction.ExecuteNonQueryAsync(_timelineDatabaseProvider.DeleteChangesSql(changeLogKey, parameters.Select(p => p.Name)), parameters, cancellationToken).ConfigureAwait(false);
            }
            var contentIds = changeRowsToDelete.Select(r => r.ContentId).Except(changeRowsToUpdate.Select(r => r.ContentId)).ToArray();
            foreach (var ids in contentIds.Batch(QueryBatchSize))
            {
                var parameters = ids.Select((id, i) => DbQueryParameter.Create("ContentId" + i, id)).ToArray();
                await transaction.ExecuteNonQueryAsync(_timelineDatabaseProvider.DeleteContentSql(changeLogKey, parameters.Select(p => p.Name)), parameters, cancellationToken).ConfigureAwait(false);
            }
            contentIds.Each(id => changeLogContentCache.Remove(changeLogKey, id));
            await UpdateChangeRows(transaction, changeLogKey, changeRowsToUpdate, cancellationToken).ConfigureAwait(false);
        }

        private async Task DropChangeLogTablesAsync(IDatabaseTransaction transaction, string changeLogKey, CancellationToken cancellationToken)
        {
            foreach (var tableName in EnumerateChangeLogTableNames(changeLogKey))
                await transaction.ExecuteNonQueryAsync(_timelineDatabaseProvider.DeleteTableSql(tableName), cancellationToken).ConfigureAwait(false);
        }

        private async Task DeleteChangeLogTablesAsync(string[] tableNames, CancellationToken cancellationToken)
        {
            if (tableNames.Length == 0)
                return;
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var tableName in tableNames)
                    await transaction.ExecuteNonQueryAsync(_timelineDatabaseProvider.DeleteTableSql(tableName), cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }

        public async Task<string[]> GetChangeLogTablesAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return connection.EnumerateValues(_timelineDatabaseProvider.GetChangeLogTablesSql()).Select(r => r[0] as string).ToArray();
        }

        private IEnumerable<string> EnumerateChangeLogTableNames(string changeLogKey)
        {
            yield return _timelineDatabaseProvider.GetChangeLogChangeTableName(changeLogKey);
            yield return _timelineDatabaseProvider.GetChangeLogContentTableName(changeLogKey);
            yield return _timelineDatabaseProvider.GetEntitySourceMapTableName(changeLogKey);
        }

        private static string ContentIdSequenceName(string changeLogKey)
        {
            return "ChangeLog/" + changeLogKey + "/ContentId";
        }
    }
}
