using System.Linq;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Reporting.ReportQueries.Usage;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public partial class ActivityReader
    {
        /// <summary>
        /// The day of an activity is the day of its local start, shifted back by the day start.
        /// </summary>
        private static bool IsWithinDayOfWeek(ActivityReportActivity activity, UsageSingleGetDetailsQuery query, int shiftDayStart)
        {
            return query.IsAllDaysOfWeek() || query.DaysOfWeek.Contains(activity.StartTime.DateTime.AddHours(-shiftDayStart).DayOfWeek);
        }

        private static bool IsWithinHourOfDay(ActivityReportActivity activity, UsageSingleGetDetailsQuery query)
        {
            return query.HoursOfDay == null || query.HoursOfDay.Contains(activity.StartTime.DateTime.Hour);
        }
    }
}
