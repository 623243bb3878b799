/*
 * Persists timelines in SQL Server and serves reads of change logs, entity-to-change mappings and
 * subscriptions. UpdateTimelineAsync holds a named lock on the timeline and a nested lock on its
 * other change logs while one transaction writes the changed change logs, the last-update and
 * device-update state, history entries, the timeline row and entity-source mappings. Only after
 * commit does it refresh the change-log cache and document cache, publish each written change log
 * and push the timeline to the stream. The subscription methods each run in their own transaction
 * and key subscriptions by subscription name plus timeline publish key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Migration;
using CyveTor.Storage;
using Newtonsoft.Json;
using Shared.Storage.Databases.SqlServer;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Abstract;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public partial class SqlTimelineDatabase : ITimelineDatabase
    {
        /// <summary>
        /// The update is computed as the difference between currentTimeline, the state the caller
        /// started from, and updatedTimeline. The returned timeline carries the change logs as the
        /// database stored them.
        /// </summary>
        public async Task<Timeline> UpdateTimelineAsync(Timeline currentTimeline, Timeline updatedTimeline, CancellationToken cancellationToken)
        {
            // The timeline lock is taken before the change-log lock, so these two nested locks are
            // always taken in the same order.
            using (await _lockManager.LockAsync($"Lock timeline {updatedTimeline.TimelineKey}", cancellationToken).ConfigureAwait(false))
            {
                var changesToAddByChangeLogKey = new Dictionary<string, Change[]>();

                // The public and private change logs are left out of this key list and are never
                // read back from the database. The comparison below therefore checks them against
                // null rather than against a stored copy.
                string[] changeLogKeysToCheckForUpdate = updatedTimeline
                    .ChangeLogKeys
                    .Where(k => k != updatedTimeline.PublicChangeLogKey && k != updatedTimeline.PrivateChangeLogKey)
                    .ToArray();

                using (await _lockManager.LockAsync($"Lock change logs {string.Join(", ", changeLogKeysToCheckForUpdate)}", cancellationToken).ConfigureAwait(false))
                using (var tran = await _databaseProvider.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    // ToDictionary throws if the same change-log key comes back twice.
                    Dictionary<string, ChangeLog> databaseChangeLogs = (await GetChangeLogsInternalAsync(tran.Connection, changeLogKeysToCheckForUpdate, cancellationToken).ConfigureAwait(false))
                        .Select(t => t.ChangeLog)
                        .ToDictionary(cl => cl.ChangeLogKey);

                    // Every later step works on the result of ForUpdate, which is given the stored
                    // change logs, not on the timeline the caller passed in.
                    updatedTimeline = updatedTimeline.ForUpdate(databaseChangeLogs);

                    // Only change logs that differ from their stored version are written. A key
                    // with no stored row is compared with null.
                    ChangeLog[] changeLogsToAdd = updatedTimeline
                        .ChangeLogKeys
                        .Select(k => updatedTimeline.GetChangeLog(k))
                        .Where(cl => !cl.Equals(databaseChangeLogs.GetValueOrDefault(cl.ChangeLogKey)))
                        .ToArray();

                    // A change log with no timestamp stops the whole update before anything is
                    // written. The transaction is disposed without commit, both locks are
                    // released, and both timelines are logged for diagnosis.
                    if (changeLogsToAdd.Any(cl => cl.Timestamp == null))
                    {
                        _log.Warn($"Got Timeline:\r\n{updatedTimeline}\r\n" +
                                  $"Existing Timeline:\r\n{currentTimeline}\r\n" +
                                  $"NonPatch Logs:\r\n{string.Join(Environment.NewLine, changeLogsToAdd.Select(cl => cl.ChangeLogKey))}");

                        throw new ArgumentException($"Timestamp cannot be null for {string.Join(", ", changeLogsToAdd.Select(cl => cl.ChangeLogKey))}", nameof(updatedTimeline));
                    }

                    foreach (var changeLog in changeLogsToAdd)
                    {
                        // The changes written for a log are those added since the log of the same
                        // key in currentTimeline.
                        Change[] changesToAdd = changeLog.GetChangesSince(currentTimeline.GetChangeLog(changeLog.ChangeLogKey));

                        changesToAddByChangeLogKey[changeLog.ChangeLogKey] = changesToAdd;
                    }

                    var sqlChangeLogs = new List<SqlChangeLog>();

                    foreach (var changeLog in changeLogsToAdd)
                    {
                        // AddChangeLogAsync returns the stored form. Its ChangeLog replaces the
                        // in-memory one, so later writes and the returned timeline see database
                        // values.
                        SqlChangeLog sqlChangeLog = await AddChangeLogAsync(tran, changeLog, changesToAddByChangeLogKey[changeLog.ChangeLogKey], cancellationToken).ConfigureAwait(false);

                        updatedTimeline = updatedTimeline.UpdateChangeLog(sqlChangeLog.ChangeLog);

                        sqlChangeLogs.Add(sqlChangeLog);
                    }

                    // The time is read once, so the comparison and the stored value agree.
                    DateTime utcNow = DateTime.UtcNow;

                    // oldUpdate and currentUpdateState keep the pre-update values; the stream
                    // publish at the end receives both old and new.
                    var oldUpdate = new TimelineLastUpdate(currentTimeline.LastUpdate);
                    var newUpdate = new TimelineLastUpdate(updatedTimeline.LastUpdate);
                    var currentUpdateState = new DeviceUpdateState(currentTimeline.DeviceUpdateState);
                    var newUpdateState = new DeviceUpdateState(updatedTimeline.DeviceUpdateState);

                    //// No need to update last update date/time if there's no timeline changed or deleted
                    if (changeLogsToAdd.Any() && utcNow > updatedTimeline.LastUpdateUtcTime)
                    {
                        // Only the time changes here; the rest of LastUpdate is copied. If the
                        // timeline's LastUpdateUtcTime is already later than now, nothing is
                        // written and newUpdate keeps the incoming value. The returned timeline's
                        // LastUpdate is not replaced with utcNow.
                        newUpdate = new TimelineLastUpdate(updatedTimeline.LastUpdate) { UpdatedUtcTime = utcNow };

                        await UpdateTimelineLastUpdateAsync(tran, oldUpdate, newUpdate, currentTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);
                    }

                    if (ShouldUpdateUpdateState(currentTimeline, updatedTimeline, currentUpdateState, newUpdateState))
                    {
                        await UpdateTimelineDeviceUpdateStateAsync(tran, currentUpdateState, newUpdateState, currentTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);
                    }

                    // One fresh sequence is shared by the timeline history entry and every
                    // change-log history entry of this update, linking them together.
                    RandomSequence timestamp = Guid.NewGuid().ToRandomSequence();

                    // The history entry records currentTimeline's change-log keys, that is, the
                    // set as it was before this update.
                    TimelineHistoryEntry timelineHistoryEntry = await AddTimelineHistoryEntryAsync(tran, timestamp, currentTimeline.ChangeLogKeys, currentTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);

                    foreach (var changeLog in changeLogsToAdd)
                    {
                        await AddChangeLogHistoryEntryAsync(tran, changeLog.ChangeLogKey, currentTimeline.TimelineKey, timestamp, cancellationToken).ConfigureAwait(false);
                    }

                    // The transactional overload writes the timeline row itself.
                    await UpdateTimelineAsync(tran, updatedTimeline, cancellationToken).ConfigureAwait(false);

                    // Creates are entries of the updated map with no matching key and value in the
                    // current map. A null map on either side counts as empty. Each result is
                    // rebuilt under the new history entry's key.
                    EntitySourceMapEntry[] entitySourceCreates = (updatedTimeline.EntitySourceMap ?? new EntitySourceMapEntry[0])
                        .Where(m => !(currentTimeline.EntitySourceMap ?? new EntitySourceMapEntry[0]).TryGetValue(m.Key, m.Value, out int existingEntityId))
                        .Select(m => new EntitySourceMapEntry(timelineHistoryEntry.TimelineHistoryKey, m.EntitySourceId, m.EntityType, m.EntityId))
                        .ToArray();

                    // Updates are entries found in the current map whose entity id changed.
                    // Example: if the current map sends source S to entity 5 and the updated map
                    // sends S to 7, S is written. If both send S to 5, S is skipped.
                    EntitySourceMapEntry[] entitySourceUpdates = (updatedTimeline.EntitySourceMap ?? new EntitySourceMapEntry[0])
                        .Where(m => (currentTimeline.EntitySourceMap ?? new EntitySourceMapEntry[0]).TryGetValue(m.Key, m.Value, out int existingEntityId) && existingEntityId != m.EntityId)
                        .Select(m => new EntitySourceMapEntry(timelineHistoryEntry.TimelineHistoryKey, m.EntitySourceId, m.EntityType, m.EntityId))
                        .ToArray();

                    // Creates and updates use the same stored procedure: one call per entry, with
                    // the entry serialized to XML.
                    foreach (var change in entitySourceCreates.Concat(entitySourceUpdates))
                    {
                        await _database.ExecuteAsync("[dbo].[EntitySourceMapEntryCreate] @EntitySourceMapEntryXml = @EntitySourceMapEntryXml", cancellationToken: cancellationToken, p: DbQueryParameter.Create("EntitySourceMapEntryXml", change.ToXml())).ConfigureAwait(false);
                    }

                    // Everything after this point runs only once the data is durable.
                    await tran.CommitAsync().ConfigureAwait(false);

                    // The change-log cache is updated only after commit, so it never holds change
                    // logs that were rolled back.
                    sqlChangeLogs.ForEach(cl => _changeLogCache.UpdateChangeLog(cl));

                    // Both update-state objects are checkpointed only after a successful commit.
                    currentUpdateState.CheckpointStreamingFinished();
                    newUpdateState.CheckpointStreamingFinished();

                    foreach (var l in sqlChangeLogs.Select(cl => cl.ChangeLog))
                    {
                        // For each written change log, the document cache is refreshed under the
                        // DocumentChangeLog key format before the log is published.
                        await _cache.StoreInCache(string.Format(DocumentCacheKeys.DocumentChangeLog, l.ChangeLogKey), l, cancellationToken).ConfigureAwait(false);
                        await _publisher.PublishAsync(l, cancellationToken).ConfigureAwait(false);
                    }

                    // CancellationToken.None means that once the data is committed, the caller's
                    // cancellation cannot stop the stream publish.
                    await PublishTimelineToStreamAsync(false, currentTimeline, updatedTimeline, oldUpdate, newUpdate, CancellationToken.None).ConfigureAwait(false);

                    return updatedTimeline;
                }
            }
        }

        /// <summary>
        /// Diffs the properties by name. Properties missing from the update are deleted, new ones
        /// are created, and those whose value, update time or public flag changed are updated.
        /// currentTimeline must not be null, because removed properties are read from it first.
        /// </summary>
        private async Task UpdateTimelinePropertiesAsync(Timeline currentTimeline, Timeline updatedTimeline, IDatabaseTransaction transaction, CancellationToken cancellationToken)
        {
            TimelineProperty[] removedProperties = currentTimeline.Properties.Values.Where(p => !updatedTimeline.Properties.ContainsKey(p.Name)).ToArray();

            // Each row id is built from the timeline key and the property name by
            // TimelinePropertyDto.FormatId.
            DocumentQuery removedQuery = DocumentQuery.All.WithKeys(removedProperties.Select(p => TimelinePropertyDto.FormatId(updatedTimeline.TimelineKey, p.Name)).ToArray());

            int deleted = await _databaseProvider.DeleteAsync<TimelinePropertyDto>(removedQuery, cancellationToken, transaction.Connection).ConfigureAwait(false);

            TimelineProperty[] addedProperties = updatedTimeline.Properties.Values.Where(p => currentTimeline?.Properties.ContainsKey(p.Name) != true).ToArray();

            foreach (TimelineProperty property in addedProperties)
            {
                TimelinePropertyDto dtoToAdd = new TimelinePropertyDto(updatedTimeline.TimelineKey, property);

                // On a public timeline every stored property is marked public, even if the
                // property itself is not. Only the DTO is changed, not the property.
                if (updatedTimeline.IsPublic == true && property.IsPublic != true)
                {
                    dtoToAdd.IsPublic = true;
                }

                await _databaseProvider.CreateAsync(dtoToAdd, cancellationToken, transaction.Connection).ConfigureAwait(false);
            }

            // Each updated property is paired with the current property of the same name.
            // Properties with no current counterpart were handled as additions above and are
            // filtered out here.
            TimelineProperty[] updatedProperties = updatedTimeline.Properties.Values.Select(p => new { CurrentProperty = currentTimeline.Properties.GetValueOrDefault(p.Name), UpdatedProperty = p }).Where(x => x.CurrentProperty != null && (x.CurrentProperty.Name != x.UpdatedProperty.Name || x.CurrentProperty.Value != x.UpdatedProperty.Value || x.CurrentProperty.UpdatedUtcTime != x.UpdatedProperty.UpdatedUtcTime || x.CurrentProperty.IsPublic != x.UpdatedProperty.IsPublic)).Select(x => x.UpdatedProperty).ToArray();

            foreach (TimelineProperty property in updatedProperties)
            {
                TimelinePropertyDto dtoToAdd = new TimelinePropertyDto(updatedTimeline.TimelineKey, property);

                if (updatedTimeline.IsPublic == true && property.IsPublic != true)
                {
                    dtoToAdd.IsPublic = true;
                }

                int updated = await _databaseProvider.UpdateAsync<TimelinePropertyDto>(dtoToAdd, cancellationToken, transaction.Connection).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Overwrites the timeline's stored last-update row with newUpdate, inside the caller's
        /// transaction.
        /// </summary>
        private async Task UpdateTimelineLastUpdateAsync(IDatabaseTransaction transaction, TimelineLastUpdate oldUpdate, TimelineLastUpdate newUpdate, string timelineKey, CancellationToken cancellationToken)
        {
            var dtoToAdd = new TimelineLastUpdateDto(timelineKey, newUpdate);

            int updated = await _databaseProvider.UpdateAsync<TimelineLastUpdateDto>(dtoToAdd, cancellationToken, transaction.Connection).ConfigureAwait(false);
        }

        /// <summary>
        /// Overwrites the timeline's stored device-update state with newUpdateState, inside the
        /// caller's transaction.
        /// </summary>
        private async Task UpdateTimelineDeviceUpdateStateAsync(IDatabaseTransaction transaction, DeviceUpdateState oldUpdateState, DeviceUpdateState newUpdateState, string timelineKey, CancellationToken cancellationToken)
        {
            var dtoToAdd = new DeviceUpdateStateDto(timelineKey, newUpdateState);

            int updated = await _databaseProvider.UpdateAsync<DeviceUpdateStateDto>(dtoToAdd, cancellationToken, transaction.Connection).ConfigureAwait(false);
        }

        /// <summary>
        /// Looks up document metadata for the keys as timeline documents and returns the keys that
        /// have none. Except also drops duplicates: for keys a, b, b where only a exists, the
        /// result is b.
        /// </summary>
        public async Task<string[]> GetUnknownTimelineKeysAsync(IEnumerable<string> timelineKeys, CancellationToken cancellationToken)
        {
            using (IDatabaseConnection conn = await _databaseProvider.EnsureConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                DocumentMetadata[] existingMetadata = await DocumentDbHelper.GetOrCreateDocumentMetadataAsync(Oblatix.CyveTor.Shared.Helpers.DictionaryExtensions.ToDictionary(TimelineDto.DocumentType, DocumentQuery.All.WithKeys(timelineKeys)), new Guid(), new RandomSequence(), false, conn.Connection, cancellationToken, new IDomainDocumentProvider[] { this }).ConfigureAwait(false);

                string[] unknownTimelines = timelineKeys.Except(existingMetadata.Select(dm => dm.Id)).ToArray();

                return unknownTimelines;
            }
        }

        /// <summary>
        /// Reads one change log outside any transaction. Returns default when no row matches the
        /// key.
        /// </summary>
        public async Task<ChangeLog> GetChangeLogAsync(string changeLogKey, CancellationToken cancellationToken)
        {
            using (IDatabaseConnection conn = await _databaseProvider.EnsureConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                ChangeLog changeLog = (await GetChangeLogsInternalAsync(conn.Connection, new[] { changeLogKey }, cancellationToken).ConfigureAwait(false)).Select(t => t.ChangeLog).FirstOrDefault();

                return changeLog;
            }
        }

        /// <summary>
        /// Works in two steps. The query picks, for each requested entity source id, the mapping
        /// entry with the highest ChangeSequence for this timeline and entity type. Those sequences
        /// are then loaded as changes, and the result maps each source id to its change.
        /// </summary>
        public async Task<Dictionary<string, Change>> GetEntityChangeMapping(IEnumerable<string> entitySourceIds, Timeline timeline, byte entityTypeId, CancellationToken cancellationToken)
        {
            using (IDatabaseConnection conn = await _databaseProvider.EnsureConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var changeSequences = new Dictionary<string, int>();

                // Ids are sent as numbered parameters EntitySourceId0, EntitySourceId1 and so on.
                // Only the parameter names are joined into the IN list, so no id value is placed
                // in the SQL text.
                DbQueryParameter[] idParams = entitySourceIds.Select((id, i) => DbQueryParameter.Create("EntitySourceId" + i, id)).ToArray();

                string entitySourceIdsCsv = string.Join(", ", idParams.Select(p => p.Name));

                string mappingSql =  "select EntitySourceId, ChangeSequence from EntitySourceMapEntries entries where TimelineKey = @TimelineKey and EntityTypeId = @EntityTypeId and ChangeSequence = (select max(ChangeSequence) from EntitySourceMapEntries max where max.EntitySourceId = entries.EntitySourceId and max.TimelineKey = entries.TimelineKey and max.EntityTypeId = entries.EntityTypeId) and EntitySourceId in (" + entitySourceIdsCsv + ")";

                // The reader runs synchronously. Column 0 is the source id and column 1 is the
                // sequence, and a repeated source id makes Add throw.
                _database.ExecuteReader(mappingSql, r => { changeSequences.Add(r[0].AsString(), r[1].AsInt32()); }, cancellationToken, new[] { DbQueryParameter.Create("TimelineKey", timeline.TimelineKey), DbQueryParameter.Create("EntityTypeId", entityTypeId) }.Concat(idParams).ToArray());

                var changeBySequence = (await GetChangesInternalAsync(conn.Connection, changeSequences.Select(cs => cs.Value), cancellationToken).ConfigureAwait(false)).ToDictionary(c => c.ChangeId.Sequence);

                // The indexer throws KeyNotFoundException if a mapped sequence has no loaded
                // change.
                var result = changeSequences.ToDictionary(kv => kv.Key, kv => changeBySequence[kv.Value]);

                return result;
            }
        }

        /// <summary>
        /// The subscription key is derived from the subscription name and the publish key, so at
        /// most one row is expected.
        /// </summary>
        private async Task<TimelineSubscription> GetSubscriptionAsync(string subscriptionName, string timelinePublishKey, CancellationToken cancellationToken)
        {
            DocumentQuery query = DocumentQuery.All.WithKeys(TimelineSubscriptionDto.GetKey(subscriptionName, timelinePublishKey));

            return (await GetSubscriptionsAsync(query, cancellationToken).ConfigureAwait(false)).FirstOrDefault();
        }

        /// <summary>
        /// If a subscription already exists under the same name and publish key, the call succeeds
        /// only when its timeline key, subscription key and name all match. A matching row is left
        /// unchanged; a mismatch throws. The subscription is read again after commit.
        /// </summary>
        public async Task<TimelineSubscription> AddSubscriptionAsync(string subscriptionName, string subscriptionKey, string timelineKey, string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            var dto = new TimelineSubscriptionDto(subscriptionName, subscriptionKey, timelinePublishKey, timelineKey, timestamp);

            using (var tran = await _databaseProvider.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The select-for-update procedure runs on a worker thread through Task.Run and is
                // keyed by the document key.
                TimelineSubscriptionDto existingDto = await Task.Run(() => _databaseProvider.Database.Query<TimelineSubscriptionDto>("[dbo].[TimelineSubscriptionSelectForUpdate] @DocumentKey = @DocumentKey", null, false, null, cancellationToken, DbQueryParameter.Create("DocumentKey", TimelineSubscriptionDto.GetKey(subscriptionName, timelinePublishKey)), DbQueryParameter.Create("TimelineKey", timelineKey), DbQueryParameter.Create("SubscriptionKey", subscriptionKey), DbQueryParameter.Create("SubscriptionName", subscriptionName)).SingleOrDefault()).ConfigureAwait(false);

                if (existingDto == null)
                {
                    await _databaseProvider.CreateAsync<TimelineSubscriptionDto>(dto, cancellationToken, tran.Connection).ConfigureAwait(false);
                }
                else
                {
                    if (existingDto.TimelineKey != timelineKey || existingDto.SubscriptionKey != subscriptionKey || existingDto.SubscriptionName != subscriptionName)
                    {
                        throw new InvalidOperationException($"Can't add subscription {subscriptionName}:{subscriptionKey}:{timelineKey}. Should be one single unique combination.");
                    }
                }

                tran.Commit();
            }

            return await GetSubscriptionAsync(subscriptionName, timelinePublishKey, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Moves a subscription's stored position inside a transaction. The new position keeps the
        /// stored sequence state and takes the sequence that SequenceManager.GetHighest picks from
        /// the supplied timestamp and the stored position, per database type.
        /// </summary>
        public async Task<RandomSequence> UpdateSubscriptionPositionAsync(string subscriptionKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            RandomSequence newPosition;

            using (var tran = await _databaseProvider.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                DocumentQuery query = DocumentQuery.All.WithKeys(subscriptionKey).OrderByKeysDesc();

                TimelineSubscriptionDto dto = (await _databaseProvider.QueryAsync<TimelineSubscriptionDto>(Oblatix.CyveTor.Shared.Helpers.DocumentQueryHelper.ToSqlQueryBuilder<TimelineSubscriptionDto>(query, _database.QueryTranslator, false), null, cancellationToken, tran.Connection).ConfigureAwait(false)).SingleOrDefault();

                // An unknown subscription key throws instead of creating a row.
                if (dto == null)
                {
                    throw new InvalidOperationException($"Subscription not found {subscriptionKey}");
                }

                newPosition = new RandomSequence(new Guid(), dto.Position.SequenceState, SequenceManager.GetHighest(timestamp.Sequence, this._databaseProvider.DatabaseType, dto.Position.Sequence));

                // The update passes the ETag read above, so it targets the version just loaded.
                await _databaseProvider.UpdateAsync<TimelineSubscriptionDto>(new TimelineSubscriptionDto(dto) { Position = newPosition }, dto.Metadata.ETag, cancellationToken, tran.Connection).ConfigureAwait(false);

                tran.Commit();
            }

            return newPosition;
        }

        /// <summary>
        /// Deletes a subscription by key through a stored procedure on a worker thread. The
        /// deleted-row count is not checked, so an unknown key still completes.
        /// </summary>
        public async Task DeleteSubscriptionAsync(string subscriptionKey, CancellationToken cancellationToken)
        {
            using (var tran = await _databaseProvider.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                int deleted = await Task.Run(() => _databaseProvider.Database.Execute("[dbo].[TimelineSubscriptionDelete] @DocumentKey = @DocumentKey", null, false, null, cancellationToken, DbQueryParameter.Create("DocumentKey", subscriptionKey)), cancellationToken).ConfigureAwait(false);

                tran.Commit();
            }
        }
    }
}
