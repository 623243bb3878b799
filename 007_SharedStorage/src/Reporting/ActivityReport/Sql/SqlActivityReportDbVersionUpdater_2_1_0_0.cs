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
    public abstract class SqlActivityReportDbVersionUpdater_2_1_0_0 : ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = new Version(2, 1, 0, 0);
        public bool ContainsPatch { get; } = true;
        protected SqlActivityReportDbVersionUpdater_2_1_0_0() { }
        protected string UpgradeScript { get; set; }
        /// <summary>
        /// Takes the page size and table name, and PatchTable binds LastCommonId to the resulting
        /// query. It reads column 0 as CommonId and column 1 as the key.
        /// </summary>
        protected Func<int, string, string> CreateGetScript { get; set; }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            // PatchTable casts the queryable to IDatabaseTransaction, so a non-transactional
            // queryable is rejected before any script runs.
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();
            PatchTable(queryable, "Ar_CommonGroup");
            PatchTable(queryable, "Ar_CommonGroupList");
        }

        private void PatchTable(IDatabaseQueryable queryable, string tableName)
        {
            var transaction = (IDatabaseTransaction) queryable;
            // Starts the cursor at 0, and a 0 after a page also ends the loop.
            var lastCommonId = 0;
            const int step = 1000;
            do
            {
                var rows = queryable
                    .EnumerateValues(
                        CreateGetScript(
                            step,
                            tableName),
                        new DbQueryParameter("LastCommonId", lastCommonId))
                    .Select(row => new { CommonId = row[0].AsInt32(), Key = row[1].AsString() })
                    .ToArray();
                // Numbers each row's parameters, so the third row uses @UpperKey2 and @CommonId2
                // and names stay distinct within one batch.
                var queries = rows
                    .Select((c, i) => DbQuery.Create(
                        $"update {tableName} set UpperKey = @UpperKey{i} where CommonId = @CommonId{i}",
                        new DbQueryParameter($"UpperKey{i}", c.Key.ToUpperInvariant()),
                        new DbQueryParameter($"CommonId{i}", c.CommonId)
                    ));
                transaction.ExecuteNonQueryAsync(queries, CancellationToken.None).Wait();
                // A page shorter than step ends the loop; otherwise the last row's CommonId
                // becomes the next cursor. For example, 2000 rows give pages of 1000, 1000 and 0.
                lastCommonId = rows.Length < step ? 0 : rows.Last().CommonId;
            } while (lastCommonId > 0);
        }
    }
}
