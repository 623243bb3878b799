using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport.Updaters
{
    public class SQLiteActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater_2_1_0_0
    {
        public SQLiteActivityReportDbVersionUpdater_2_1_0_0(string upgradeScript)
        {
            CreateGetScript = (batchSize, tableName) => $"select CommonId, Key from {tableName} where CommonId > @LastCommonId order by CommonId limit {batchSize}";
            UpgradeScript = upgradeScript;
        }
    }
}
