/*
 * One ranked row of the top groups report; only CommonId and TotalHours come from the hour totals.
 */
namespace Shared.Storage.Reporting.ReportQueries.TopGroups
{
    public class GroupReportResult
    {
        public int CommonId { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public double TotalHours { get; set; }
        /// <summary>
        /// A fraction of all filtered hours, not multiplied by 100.
        /// </summary>
        public double HourPercentage { get; set; }
    }
}
