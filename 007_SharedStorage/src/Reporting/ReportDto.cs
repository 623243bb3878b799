/*
 * Holds a stored report's fields and builds or splits the composite key that joins a report name
 * and a timeline publish key with a slash.
 */
using System;

namespace Shared.Storage.Reporting
{
    public class ReportDto
    {
        public ReportDto()
        {
        }

        public int ReportId { get; set; }

        public Boolean MarkedForDeletion { get; set; }

        public string SubscriptionKey { get; set; }

        public string ReportName { get; set; }

        public string TimelineKey { get; set; }

        public string TimelinePublishKey { get; set; }

        public string SubscriptionPosition { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public String Timestamp { get; set; }

        /// <summary>
        /// For example, report name "Sales" with publish key "p1" gives "Sales/p1"; the two getters
        /// below read it back at index 0 and 1.
        /// </summary>
        public static String GetComputedKey(String reportName, String timelinePublishKey)
        { 
            return String.Format("{0}/{1}", reportName, timelinePublishKey);
        }

        public static String GetReportNameFromComputedKey(String computedKey) {
            return GetValueFromComputedKey(computedKey, 0);
        }


        public static String GetTtimelinePublishKeyFromComputedKey(String computedKey) { 
            return GetValueFromComputedKey(computedKey, 1);
        }

        /// <summary>
        /// Splits on every slash; a null key throws, and a key without a slash has no index 1.
        /// </summary>
        private static String GetValueFromComputedKey(String computedKey,  int position) { 
            String[] parts = computedKey.Split('/');
            return parts[position];
        }   
    }   
}
