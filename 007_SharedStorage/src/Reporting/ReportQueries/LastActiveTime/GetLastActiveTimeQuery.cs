/*
 * A fixed request for a last-active-time report. It holds the grouping unit, the shared report
 * query, optional tag combinations and a flag to invert them, all set once by the constructor.
 */
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.LastActiveTime
{
    public class GetLastActiveTimeQuery
    {
        public GetLastActiveTimeQuery(
            GroupByUnit groupBy, 
            CommonReportQuery reportQuery, 
            string[] activeTagCombinations = null, 
            bool inverseActiveTagCombinations = false)
        {
            GroupBy = groupBy;
            ReportQuery = reportQuery;
            // The array is stored as passed, not copied, and stays null when omitted.
            ActiveTagCombinations = activeTagCombinations;
            InverseActiveTagCombinations = inverseActiveTagCombinations;
        }

        public GroupByUnit GroupBy { get; }

        public CommonReportQuery ReportQuery { get; }
        public string[] ActiveTagCombinations { get; }
        public bool InverseActiveTagCombinations { get; }
    }
}
