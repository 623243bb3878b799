/*
 * Holds a report's name and its timestamp, both as plain strings.
 */
namespace Shared.Storage.Reporting.UserReporting.Sql
{
    using System;

    public class UserReportDto
    {
        public string ReportName { get; set; }

        public String Timestamp { get; set; }
    }
}
