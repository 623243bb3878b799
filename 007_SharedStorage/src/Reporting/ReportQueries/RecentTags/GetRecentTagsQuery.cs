/*
 * Holds the inputs of a recent-tags report and shapes each result row; a row's Tags are not stored
 * but are derived again from its TagCombination on every read.
 */
using Oblatix.CyveTor.Shared.Tags;

namespace Shared.Storage.Reporting.ReportQueries.RecentTags
{
    public class GetRecentTagsQuery
    {
        public GetRecentTagsQuery(string[] timelinePublishKeys, string[] allowedTagCombinations)
        {
            TimelinePublishKeys = timelinePublishKeys;
            AllowedTagCombinations = allowedTagCombinations;
        }

        public string[] TimelinePublishKeys { get; }

        public string[] AllowedTagCombinations { get; }
    }

    public class RecentTagsReportResult
    {
        public RecentTagsReportResult()
        {
        }

        public string TagCombination { get; set; }

        public string Notes { get; set; }
        
        public int ChangeSequence { get; set; }

        public string[] Tags
        {
            get { return GetTagsFromTagCombination(); }
        }

        private string[] GetTagsFromTagCombination()
        {
            // A null or empty combination gives null rather than an empty array, so callers must
            // check Tags for null.
            if (string.IsNullOrEmpty(TagCombination))
                return null;

            // Single tags in one casing are taken from the combination, then their labels are
            // removed for display.
            return TagUtil.GetDisplayKeyWithoutLabels(TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagCombination));
        }
    }
}
