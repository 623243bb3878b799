using Shared.Storage.Reporting.ActivityReport.Sql;

namespace Shared.Storage.SQLite.Reporting.ActivityReport.Updaters
{
    public class SQLiteActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater_2_4_0_0
    {
        public SQLiteActivityReportDbVersionUpdater_2_4_0_0(string upgradeScript)
        {
            UpgradeScript = upgradeScript;
            DeleteTableContentsScript = "delete from Ar_ActivityByHour";
            // The first select adds each activity's start hour. The second adds the hour of the
            // end time minus one second, only when that hour is exactly one later than the start
            // hour. So 10:15 to 11:30 gives 10:00 and 11:00, and 10:15 to 11:00 gives only 10:00.
            // The day difference times 24 handles midnight: 23:30 to 00:30 gives 1*24 + 0 - 23 =
            // 1.
            CreateGetInsertAllSingleHourActivitiesScript =
                "insert into Ar_ActivityByHour(ReportId, Hour, ActivityId) " +
                "select ReportId, datetime(strftime('%Y-%m-%dT%H:00:00', StartLocalTime)) as Hour, ActivityId from Ar_Activity " +
                "union all " +
                "select ReportId, datetime(strftime('%Y-%m-%dT%H:00:00', datetime(EndLocalTime, '-1 second'))) as Hour, ActivityId from Ar_Activity " +
                "where (julianday(date(EndLocalTime, '-1 second')) - julianday(date(StartLocalTime))) *24 + strftime('%H', datetime(EndLocalTime, '-1 second')) - strftime('%H', StartLocalTime) = 1";
            // Selects only the activities whose hour difference exceeds 1, which the single insert
            // does not cover. For example, 10:15 to 13:00 ends at 12:59:59, giving 12 - 10 = 2.
            CreateGetScript = batchSize =>
                "select StartLocalTime, EndLocalTime, ActivityId from Ar_Activity " +
                "where ReportId=@ReportId and ActivityId > @LastActivityId " +
                "and (julianday(date(EndLocalTime, '-1 second')) - julianday(date(StartLocalTime))) *24 + strftime('%H', datetime(EndLocalTime, '-1 second')) - strftime('%H', StartLocalTime) > 1 " + $"order by ActivityId limit {batchSize}";
        }
    }
}
