/*
 * Carries the inputs of an untagged-time query: a from and to date, a shift day start and a user
 * id. All are fixed at construction and read-only afterwards.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ReportQueries.UntaggedTime
{
    public class GetUntaggedTimeQuery
    {
        public GetUntaggedTimeQuery(Date fromDate, Date toDate, int shiftDayStart, int userId)
        {
            FromDate = fromDate;
            ToDate = toDate;
            ShiftDayStart = shiftDayStart;
            UserId = userId;
        }

        public Date FromDate { get; }

        public Date ToDate { get; }

        public int ShiftDayStart { get; }

        public int UserId { get; }
    }
}
