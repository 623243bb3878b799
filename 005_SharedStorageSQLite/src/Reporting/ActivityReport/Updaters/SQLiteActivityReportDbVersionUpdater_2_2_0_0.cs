using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport.Updaters
{
    public class SQLiteActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater_2_2_0_0
    {
        public SQLiteActivityReportDbVersionUpdater_2_2_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
        }
    }
}
