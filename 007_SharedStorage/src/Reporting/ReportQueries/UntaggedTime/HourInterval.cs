/*
 * Pairs an hour with an integer interval inside it; CreateHourInterval fills that interval with
 * seconds from 0 to 3600.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ReportQueries.UntaggedTime
{
    public class HourInterval
    {
        public HourInterval(Hour hour, Interval<int> interval)
        {
            Hour = hour;
            Interval = interval;
        }

        public Hour Hour { get; }

        public Interval<int> Interval { get; }
    }
}
