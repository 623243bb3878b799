/*
 * Holds an id, a name and a total of hours as plain settable properties for display.
 */
namespace Shared.Storage.Reporting.ReportQueries.TopGroupUsers
{
    public class TopGroupUserViewModel
    {
        public TopGroupUserViewModel()
        {
        }

        public string Id { get; set; }

        public string Name { get; set; }

        public double TotalHours { get; set; }
    }
}
