using CyveTor.Storage;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Everything one batch of timeline changes does to an activity report: entities to write or
    /// remove, and the seconds to add to (or take from) each group and group list by hour.
    /// </summary>
    public class ActivityReportUpdate
    {
        public ActivityReportUpdate(Report report, ReportTimeline timeline, RandomSequence newSubscriptionPosition,
            ReportFolder[] folders, int[] deletedFolderIds,
            ReportGroup[] groups, int[] deletedGroupIds,
            ReportGroupList[] groupLists, int[] deletedGroupListIds,
            ActivityReportActivity[] activities, ActivityReportActivity[] deletedActivities,
            ActivityReportTimeDelta[] groupTimeDeltas, ActivityReportTimeDelta[] groupListTimeDeltas)
        {
            Report = report;
            Timeline = timeline;
            NewSubscriptionPosition = newSubscriptionPosition;
            Folders = folders;
            DeletedFolderIds = deletedFolderIds;
            Groups = groups;
            DeletedGroupIds = deletedGroupIds;
            GroupLists = groupLists;
            DeletedGroupListIds = deletedGroupListIds;
            Activities = activities;
            DeletedActivities = deletedActivities;
            GroupTimeDeltas = groupTimeDeltas;
            GroupListTimeDeltas = groupListTimeDeltas;
        }

        /// <summary>
        /// The report as read before the changes; its timestamp is null while it is not stored yet.
        /// </summary>
        public Report Report { get; }
        public ReportTimeline Timeline { get; }
        public RandomSequence NewSubscriptionPosition { get; }
        public ReportFolder[] Folders { get; }
        public int[] DeletedFolderIds { get; }
        public ReportGroup[] Groups { get; }
        public int[] DeletedGroupIds { get; }
        public ReportGroupList[] GroupLists { get; }
        public int[] DeletedGroupListIds { get; }
        public ActivityReportActivity[] Activities { get; }
        /// <summary>
        /// As stored before the changes, so their hours can be removed.
        /// </summary>
        public ActivityReportActivity[] DeletedActivities { get; }
        public ActivityReportTimeDelta[] GroupTimeDeltas { get; }
        public ActivityReportTimeDelta[] GroupListTimeDeltas { get; }
    }
}
