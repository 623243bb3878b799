/*
 * Carries a report name and its timestamp, both kept as plain strings.
 */
namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class EnvironmentReportDto
    {
        public EnvironmentReportDto()
        {
        }

        public string ReportName { get; set; }
        public string Timestamp { get; set; }
    }
}
