/*
 * Collects the outcome of an update pass by kind. Activities, groups, group lists and folders each
 * get a dictionary of created or updated items keyed by id and a set of deleted ids.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public class ActivityUpdateResult
    {
        public IDictionary<int, ActivityReportActivity> CreatedOrUpdatedActivities { get;} = new Dictionary<int, ActivityReportActivity>();
        /// <summary>
        /// Sets ignore repeated ids, so adding the same deleted id twice leaves one entry.
        /// </summary>
        public HashSet<int> DeletedActivityIds { get;} = new HashSet<int>();
        public IDictionary<int, ReportGroup> CreatedOrUpdatedGroups { get;} = new Dictionary<int, ReportGroup>();
        public HashSet<int> DeletedGroupIds { get;} = new HashSet<int>();
        public IDictionary<int, ReportGroupList> CreatedOrUpdatedGroupLists { get;} = new Dictionary<int, ReportGroupList>();
        public HashSet<int> DeletedGroupListIds { get;} = new HashSet<int>();
        public IDictionary<int, ReportFolder> CreatedOrUpdatedFolders { get;} = new Dictionary<int, ReportFolder>();
        public HashSet<int> DeletedFolderIds { get;} = new HashSet<int>();
    }
}
