/*
 * Data-only shapes for an hours-based group report: ByHoursViewModel pairs a DisplayHours array
 * with named HoursViewModel rows, each holding a TotalHours array. HourTimeModel has the same two
 * members.
 */
namespace Shared.Storage.Reporting.ReportQueries.GroupReportByHours
{
    public class HourTimeModel
    {
        public HourTimeModel()
        {

        }

        public string Name { get; set; }
        public double[] TotalHours { get; set; }
    }

    public class ByHoursViewModel
    {
        public ByHoursViewModel()
        {

        }

        public int[] DisplayHours { get; set; }
        public HoursViewModel[] ByHours { get; set; }

    }

    public class HoursViewModel
    {
        public HoursViewModel()
        {
            
        }
        public string Name { get; set; }
        public double[] TotalHours { get; set; }

    }


}
