using System;
using System.Threading;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public class SqlActivityReportDbVersionUpdater_2_2_0_0 : ISqlDatabaseVersionUpdater
    {
        public Version Version { get; } = new Version(2, 2, 0, 0);
        public bool ContainsPatch { get; } = true;
        public SqlActivityReportDbVersionUpdater_2_2_0_0() { }
        protected string UpgradeScript { get; set; }
        protected string DeleteComputerUsageReportsScript { get; set; }

        public DatabaseVersionRow Upgrade(
            IDatabaseQueryable queryable,
            DatabaseRegistryTable registryTable,
            string databaseName,
            DatabaseVersionRow latestVersionRow,
            SetDatabaseVersion setDatabaseVersion)
        {
            queryable.ExecuteScriptAsync(UpgradeScript, CancellationToken.None).Wait();
            Patch(queryable, databaseName);
            return setDatabaseVersion(queryable, databaseName, Version);
        }

        public void Patch(IDatabaseQueryable queryable, string databaseName)
        {
            // When called on its own, Patch only deletes, without running the upgrade script or
            // changing the version.
            queryable.ExecuteNonQueryAsync(DeleteComputerUsageReportsScript, CancellationToken.None).Wait();
        }
    }
}
