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
    /// Adds the table of the hours each activity touches and fills it: activities of one or two
    /// clock hours in one statement, longer ones hour by hour.
    /// </summary>
    public abstract class SqlActivityReportDbVersionUpdater_2_4_0_0 : ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = new Version(2, 4, 0, 0);
        public bool ContainsPatch { get; } = true;
        protected SqlActivityReportDbVersionUpdater_2_4_0_0() { }
        protected string UpgradeScript { get; set; }
        protected string DeleteTableContentsScript { get; set; }
        protected string CreateGetInsertAllSingleHourActivitiesScript { get; set; }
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
            queryable.ExecuteNonQueryAsync(DeleteTableContentsScript, CancellationToken.None).Wait();
            queryable.ExecuteNonQueryAsync(CreateGetInsertAllSingleHourActivitiesScript, CancellationToken.None).Wait();

            var hourTable = ActivityReportTables.ActivityTimeTable("Ar_");
            var reportIds = queryable.EnumerateValues("select distinct ReportId from Ar_Activity").Select(r => r[0].AsInt32()).ToArray();
            const int step = 1000;
            foreach (var reportId in reportIds)
            {
                var lastActivityId = 0;
                object[][] rows;
                do
                {
                    rows = queryable.EnumerateValues(CreateGetScript(step), new DbQueryParameter("ReportId", reportId), new DbQueryParameter("LastActivityId", lastActivityId)).ToArray();
                    // The start hour is in already.
                    var hourRows = rows
                        .SelectMany(r => SqlActivityReportDatabase.GetHours(r[0].AsDateTime(), r[1].AsDateTime()).Skip(1).Select(h => DbRow.Create(reportId, h, r[2].AsInt32())))
                        .ToArray();
                    if (hourRows.Length > 0)
                        transaction.InsertRowsAsync(hourTable, hourRows, CancellationToken.None).Wait();
                    if (rows.Length > 0)
                        lastActivityId = rows.Last()[2].AsInt32();
                } while (rows.Length == step);
            }
        }
    }
}
