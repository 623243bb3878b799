using System;
using System.Collections.Generic;
using System.Dynamic;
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
    /// Groups get a GroupType column: the group type kept so far in a group's other values moves
    /// there. Upper keys are cut to their indexed length.
    /// </summary>
    public abstract class SqlActivityReportDbVersionUpdater_2_3_0_0 : ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = new Version(2, 3, 0, 0);
        public bool ContainsPatch { get; } = true;
        protected SqlActivityReportDbVersionUpdater_2_3_0_0() { }
        protected string UpgradeScript { get; set; }
        protected string PatchUpperKeyScript { get; set; }
        protected Func<int, string> CreateGetScript { get; set; }

        public DatabaseVersionRow Upgrade(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseVersionRow latestVersionRow, SetDatabaseVersion setDatabaseVersion)
        {
            if (!(queryable is IDatabaseTransaction))
                throw new ArgumentException("Queryable must be transactional.");
            queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            var transaction = (IDatabaseTransaction)queryable;
            var reportIds = queryable.EnumerateValues("select distinct ReportId from Ar_Group").Select(r => r[0].AsInt32()).ToArray();
            const int step = 1000;
            foreach (var reportId in reportIds)
            {
                var lastGroupId = 0;
                object[][] rows;
                do
                {
                    rows = queryable.EnumerateValues(CreateGetScript(step), new DbQueryParameter("ReportId", reportId), new DbQueryParameter("LastGroupId", lastGroupId)).ToArray();
                    var queries = rows
                        .Select(r => new { GroupId = r[1].AsInt32(), Other = SqlActivityReportDatabase.DeserializeOther(r[3]) })
                        .Where(g => g.Other != null && ((IDictionary<string, object>)g.Other).ContainsKey("groupType"))
                        .Select((g, i) =>
                        {
                            var other = (IDictionary<string, object>)g.Other;
                            var groupType = other["groupType"]?.ToString();
                            other.Remove("groupType");
                            return DbQuery.Create($"update Ar_Group set GroupType = @GroupType{i}, Other = @Other{i} where ReportId = @ReportId{i} and GroupId = @GroupId{i}",
                                new DbQueryParameter($"GroupType{i}", groupType),
                                new DbQueryParameter($"Other{i}", other.Count == 0 ? null : SqlActivityReportDatabase.SerializeOther(other)),
                                new DbQueryParameter($"ReportId{i}", reportId),
                                new DbQueryParameter($"GroupId{i}", g.GroupId));
                        })
                        .ToArray();
                    if (queries.Length > 0)
                        transaction.ExecuteNonQueryAsync(queries, CancellationToken.None).Wait();
                    if (rows.Length > 0)
                        lastGroupId = rows.Last()[1].AsInt32();
                } while (rows.Length == step);
            }
            queryable.ExecuteScriptAsync(PatchUpperKeyScript, CancellationToken.None).Wait();
        }
    }
}
