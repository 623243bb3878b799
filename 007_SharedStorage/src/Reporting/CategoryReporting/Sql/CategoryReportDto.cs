/*
 * Carries a report name and its timestamp, both as plain strings.
 */
namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class CategoryReportDto
    {
        public CategoryReportDto()
        {
        }

        public string ReportName { get; set; }
        public string Timestamp { get; set; }
    }
}
