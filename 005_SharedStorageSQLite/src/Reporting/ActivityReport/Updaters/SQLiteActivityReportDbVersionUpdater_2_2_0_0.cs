using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.SQLite.Reporting.ActivityReport.Updaters
{
    public class SQLiteActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
    {
        public SQLiteActivityReportDbVersionUpdater_2_2_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
            // Computer usage reports are dropped so they are built again; their rows go with the
            // next garbage collection.
            DeleteComputerUsageReportsScript = "delete from Document where DocumentType = 'Report' and Id in " +
                $"(select cast(ReportId as text) from Ar_Timeline where SchemaName = '{ChangeLogSchemas.ComputerUsage.Type.Name}')";
        }
    }
}
