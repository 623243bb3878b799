/*
 * Holds the activities, groups, group lists and folders produced by a read, each keyed by an int
 * id. The dictionaries start empty and cannot be replaced, only filled.
 */
using System.Collections.Generic;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public class ActivityReaderResult
    {
        public IDictionary<int, ActivityReportActivity> Activities { get;} = new Dictionary<int, ActivityReportActivity>();
        public IDictionary<int, ReportGroup> Groups { get;} = new Dictionary<int, ReportGroup>();
        public IDictionary<int, ReportGroupList> GroupLists { get;} = new Dictionary<int, ReportGroupList>();
        public IDictionary<int, ReportFolder> Folders { get; } = new Dictionary<int, ReportFolder>();
    }
}
