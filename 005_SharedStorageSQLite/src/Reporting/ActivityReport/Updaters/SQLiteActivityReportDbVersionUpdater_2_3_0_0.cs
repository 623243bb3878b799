using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport.Updaters
{
    public class SQLiteActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater_2_3_0_0
    {
        public SQLiteActivityReportDbVersionUpdater_2_3_0_0(string upgradeScript)
        {
            CreateGetScript = batchSize =>
                $"select ReportId, GroupId, Name, Other from Ar_Group where ReportId=@ReportId and GroupId>@LastGroupId " +
                $"order by GroupId limit {batchSize}";
            UpgradeScript = upgradeScript;
            // substr is 1-based in SQLite, so substr(UpperKey, 1, 400) keeps the first 400
            // characters and leaves shorter values unchanged.
            PatchUpperKeyScript = "update Ar_CommonGroupList set UpperKey = substr(UpperKey, 1,400);update Ar_CommonGroup set UpperKey = substr(UpperKey, 1, 400)";
        }
    }
}
