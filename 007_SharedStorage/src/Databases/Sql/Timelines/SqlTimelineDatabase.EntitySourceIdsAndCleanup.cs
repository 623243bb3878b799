/*
 * Maps entity ids to source ids, removes change-log tables that no change-log key accounts for,
 * and deletes a change-log entry or all of its changes. The source-id lookup opens its own
 * connection and queries in batches. Table cleanup keeps state across calls, so an unknown table
 * is only dropped once it has stayed unknown longer than the given age. The two delete methods run
 * on the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.DocumentDb;
using Shared.Storage.Entities;
using Shared.Storage.Timelines;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public partial class SqlTimelineDatabase : ITimelineDatabase
    {
        public async Task<Dictionary<int, string>> GetEntitySourceIdMapAsync(int[] entityIds, string entityType, string changeLogKey, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var sourceIdByEntityId = new Dictionary<int, string>();

                // Ids are split into batches of QueryBatchSize so each query carries a bounded
                // number of parameters, and all results go into one dictionary.
                foreach (var entityIdsBatch in entityIds.Batch(QueryBatchSize))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Parameter names restart at EntityId0 for every batch, and the names are
                    // handed to the SQL builder so the statement can refer to them.
                    DbQueryParameter[] parameters = entityIdsBatch.Select((k, i) => DbQueryParameter.Create("EntityId" + i, k)).ToArray();

                    connection.EnumerateValues(_timelineDatabaseProvider.GetEntitySourceMapSourceIdsSql(changeLogKey, parameters.Select(p => p.Name)), parameters.Append(DbQueryParameter.Create("EntityTypeId", EntitySourceIdMapEntityTypes.GetEntityTypeId(entityType))).ToArray())
                        .Each(r => sourceIdByEntityId.Add(r[0].AsInt32(), r[1].AsString()));
                }
                return sourceIdByEntityId;
            }
        }

        private async Task CleanUnknownChangeLogTables(TimeSpan maxAge, CancellationToken cancellationToken)
        {
            // Table names are compared case-insensitively, so a case difference alone does not
            // make a table unknown.
            HashSet<string> expectedTables = new HashSet<string>(from s in await GetChangeLogKeysAsync(cancellationToken).ConfigureAwait(false)
                                                                  from tableName in EnumerateChangeLogTableNames(s)
                                                                  select tableName, StringComparer.OrdinalIgnoreCase);
            var tables = await GetChangeLogTablesAsync(cancellationToken).ConfigureAwait(false);
            HashSet<string> unknownTables = new HashSet<string>(tables.Where(k => !expectedTables.Contains(k)), StringComparer.OrdinalIgnoreCase);

            string[] obsoleteTables;
            // The age map is shared between calls. Entries for tables that are no longer unknown
            // are dropped, newly unknown tables start a stopwatch, and only entries older than
            // maxAge are selected. For example, with maxAge of one hour, a table first seen at
            // call A is deleted only on a call made over an hour later.
            lock (_garbageTablesWithAge)
            {
                foreach (var key in _garbageTablesWithAge.Keys.ToArray().Where(k => !unknownTables.Contains(k)))
                    _garbageTablesWithAge.Remove(key);

                foreach (var t in unknownTables.Where(t => !_garbageTablesWithAge.ContainsKey(t)))
                    _garbageTablesWithAge.Add(t, Stopwatch.StartNew());

                obsoleteTables = _garbageTablesWithAge
                    .Where(kv => kv.Value.Elapsed > maxAge)
                    .Select(kv => kv.Key).ToArray();
            }
            // Deletion runs outside the lock. Deleted tables leave the map on the next call,
            // because they no longer appear as unknown.
            await DeleteChangeLogTablesAsync(obsoleteTables, cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteChangeLogEntryAsync(IDatabaseTransaction transaction, string changeLogKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Matching on both id and timestamp makes the delete conditional, so a stale timestamp
            // deletes zero rows and raises a concurrency exception.
            int deletedCount = (await _documentDatabase.DeleteAsync<ChangeLogDto>(transaction, DocumentQuery.All.WithIds(new[] { changeLogKey }).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false));
            if (deletedCount == 0)
                throw new DBConcurrencyException("Change log not updated.");

            // The content-id sequence is removed only after the entry delete succeeded, on the
            // same transaction.
            await _sequence.DeleteAsync(transaction, ContentIdSequenceName(changeLogKey), cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteAllChangesAsync(IDatabaseTransaction transaction, string changeLogKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var createTableSql = _timelineDatabaseProvider.DeleteAllChangesSql(changeLogKey);
            await transaction.ExecuteNonQueryAsync(createTableSql, cancellationToken).ConfigureAwait(false);

            // Cancellation is checked again so that a request arriving after the first statement
            // stops before the second runs.
            cancellationToken.ThrowIfCancellationRequested();
            var deleteChangesSql = _timelineDatabaseProvider.DeleteAllContentSql(changeLogKey);
            await transaction.ExecuteNonQueryAsync(deleteChangesSql, cancellationToken).ConfigureAwait(false);
        }
    }
}
