using System;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// Key hashes are made again from the keys, so keys differing only in case share one hash.
    /// </summary>
    public class SqlActivityReportDbVersionUpdater_2_3_1_0 : ISqlDatabaseVersionUpdater
    {
        private static readonly Tuple<string, string>[] Tables =
        {
            Tuple.Create("Ar_Group", "ReportId, GroupId"),
            Tuple.Create("Ar_GroupList", "ReportId, GroupListId"),
            Tuple.Create("Ar_CommonGroup", "CommonId"),
            Tuple.Create("Ar_CommonGroupList", "CommonId")
        };

        private readonly string _keyColumnName;

        /// <summary>
        /// The key column's name as the database engine wants it written.
        /// </summary>
        public SqlActivityReportDbVersionUpdater_2_3_1_0(string keyColumnName)
        {
            _keyColumnName = keyColumnName;
        }

        public Version Version { get; } = new Version(2, 3, 1, 0);
        public bool ContainsPatch { get; } = true;

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            var transaction = (IDatabaseTransaction)queryable;
            foreach (var table in Tables)
            {
                var idColumns = table.Item2.Split(new[] { ", " }, StringSplitOptions.None);
                var queries = queryable.EnumerateValues($"select {table.Item2}, {_keyColumnName}, KeyHash from {table.Item1} where {_keyColumnName} is not null")
                    .Select(r => new { Ids = r.Take(idColumns.Length).ToArray(), KeyHash = ReportHelper.CreateKeyHash(r[idColumns.Length].AsString()), OldKeyHash = r[idColumns.Length + 1].AsString() })
                    .Where(r => r.KeyHash != r.OldKeyHash)
                    .Select((r, i) => DbQuery.Create(
                        $"update {table.Item1} set KeyHash = @KeyHash{i} where " + string.Join(" and ", idColumns.Select(c => $"{c} = @{c}{i}")),
                        idColumns.Select((c, j) => new DbQueryParameter(c + i, r.Ids[j])).Concat(new[] { new DbQueryParameter($"KeyHash{i}", r.KeyHash) }).ToArray()))
                    .ToArray();
                if (queries.Length > 0)
                    transaction.ExecuteNonQueryAsync(queries, CancellationToken.None).Wait();
            }
        }
    }
}
