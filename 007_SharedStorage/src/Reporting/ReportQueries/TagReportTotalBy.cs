/*
 * Ways a tag report can total its figures, by time period, team, user or timeline; All is zero, so
 * it is the default.
 */
namespace Shared.Storage.Reporting.ReportQueries
{
    public enum TagReportTotalBy
    {
        All = 0,
        HourOfDay = 1,
        Day = 2,
        Week = 3,
        Month = 4,
        Year = 5,
        
        Team = 6,
        User = 7,
        
        Timeline = 8,
    }
}
