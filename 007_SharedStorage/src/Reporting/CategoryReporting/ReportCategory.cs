/*
 * Holds one category record as settable properties; CategoryReportTables declares a Category table
 * whose columns carry these same five names, storing Timestamp and Other as strings.
 */
using System;
using System.Collections.Generic;
using CyveTor.Storage;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class ReportCategory
    {
        public ReportCategory()
        {
        }

        public int CategoryId { get; set; }
        public string Name { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
