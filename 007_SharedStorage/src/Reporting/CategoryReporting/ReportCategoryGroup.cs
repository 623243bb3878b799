/*
 * Holds one category group record as settable properties, tied to a category through CategoryId;
 * CategoryReportTables declares a matching CategoryGroup table.
 */
using System;
using System.Collections.Generic;
using CyveTor.Storage;

namespace Shared.Storage.Reporting.CategoryReporting
{
    public class ReportCategoryGroup
    {
        public ReportCategoryGroup()
        {
        }

        public string CategoryGroupId { get; set; }
        public byte ReportGroupType { get; set; }
        /// <summary>
        /// The matching table column is named GroupKeyHash, not KeyHash.
        /// </summary>
        public string KeyHash { get; set; }
        public string SchemaName { get; set; }
        /// <summary>
        /// The matching table column is named GroupKey, not Key.
        /// </summary>
        public string Key { get; set; }
        public int CategoryId { get; set; }
        public DateTime UpdatedUtcTime { get; set; }
        public RandomSequence Timestamp { get; set; }
        public Dictionary<string, string> Other { get; set; }
    }
}
