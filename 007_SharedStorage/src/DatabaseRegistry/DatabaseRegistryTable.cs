using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseRegistry
{
    /// <summary>
    /// Key/value entries kept in the database itself. Each write moves the entry's timestamp on,
    /// and updates and deletes must name the timestamp they read.
    /// </summary>
    public class DatabaseRegistryTable
    {
        private readonly IDatabaseRegistryTableProvider _provider;

        public DatabaseRegistryTable(IDatabaseRegistryTableProvider provider)
        {
            _provider = provider;
        }

        public async Task<bool> TableExistsAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            return await queryable.ExecuteScalarAsync(_provider.TableExistsSql(), cancellationToken).ConfigureAwait(false) != null;
        }

        public async Task EnsureTableExistsAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            if (!await TableExistsAsync(queryable, cancellationToken).ConfigureAwait(false))
                await queryable.ExecuteScriptAsync(_provider.CreateScript(), cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Null when the key is not there.
        /// </summary>
        public DatabaseRegistryEntry GetByKey(IDatabaseQueryable queryable, string key)
        {
            return queryable.EnumerateValues(_provider.GetByKeySql(), DbQueryParameter.Create("RegistryKey", key))
                            .Select(CreateEntry)
                            .SingleOrDefault();
        }

        public DatabaseRegistryEntry[] GetByKeyStart(IDatabaseQueryable queryable, string keyStart)
        {
            return queryable.EnumerateValues(_provider.GetByKeyStartSql(), DbQueryParameter.Create("RegistryKeyStart", keyStart + "%"))
                            .Select(CreateEntry)
                            .ToArray();
        }

        public async Task<DatabaseRegistryEntry> CreateAsync(IDatabaseQueryable queryable, string key, string value, CancellationToken cancellationToken = default(CancellationToken))
        {
            var entry = new DatabaseRegistryEntry(key, value, RandomSequence.CreateNew(), DateTime.UtcNow);
            await queryable.ExecuteNonQueryAsync(_provider.CreateSql(), CreateParameters(entry, null), cancellationToken).ConfigureAwait(false);
            return entry;
        }

        /// <summary>
        /// Throws DBConcurrencyException when the entry is gone or was changed since currentTimestamp
        /// was read.
        /// </summary>
        public async Task<DatabaseRegistryEntry> UpdateAsync(IDatabaseQueryable queryable, string key, string value, RandomSequence currentTimestamp, CancellationToken cancellationToken = default(CancellationToken))
        {
            var entry = new DatabaseRegistryEntry(key, value, currentTimestamp.Next(), DateTime.UtcNow);
            if (await queryable.ExecuteNonQueryAsync(_provider.UpdateSql(), CreateParameters(entry, currentTimestamp), cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Registry entry '{key}' was changed or deleted.");
            return entry;
        }

        public async Task DeleteAsync(IDatabaseQueryable queryable, string key, RandomSequence currentTimestamp, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (await queryable.ExecuteNonQueryAsync(_provider.DeleteSql(),
                                                     new[] { DbQueryParameter.Create("RegistryKey", key), DbQueryParameter.Create("CurrentTimestamp", currentTimestamp.Format()) },
                                                     cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Registry entry '{key}' was changed or deleted.");
        }

        private static DbQueryParameter[] CreateParameters(DatabaseRegistryEntry entry, RandomSequence currentTimestamp)
        {
            var parameters = new List<DbQueryParameter>
            {
                DbQueryParameter.Create("RegistryKey", entry.Key),
                new DbQueryParameter("Value", entry.Value, typeof(string)),
                DbQueryParameter.Create("Timestamp", entry.Timestamp.Format()),
                DbQueryParameter.Create("UpdatedUtcTime", entry.UpdatedUtcTime)
            };
            if (currentTimestamp != null)
                parameters.Add(DbQueryParameter.Create("CurrentTimestamp", currentTimestamp.Format()));
            return parameters.ToArray();
        }

        private static DatabaseRegistryEntry CreateEntry(object[] row)
        {
            return new DatabaseRegistryEntry(row[0].AsString(), row[1].AsString(), RandomSequence.Parse(row[2].AsString()), DateTime.SpecifyKind(row[3].AsDateTime(), DateTimeKind.Utc));
        }
    }
}
