using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Tags;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.ActivityReport
{
    /// <summary>
    /// Keeps the activity report of each application, document, computer usage and tag timeline:
    /// its folders, groups, group lists and activities, and the seconds per group and hour.
    /// </summary>
    public class ActivityReportGenerator : IReportGenerator
    {
        private readonly IActivityReportDatabase _activityReportDatabase;

        public ActivityReportGenerator(IActivityReportDatabase activityReportDatabase)
        {
            _activityReportDatabase = activityReportDatabase;
        }

        public bool IsTimelineValid(Timeline timeline)
        {
            return ReportGroupTypeMap.GetGroupType(timeline.Schema.Type.Name, null, null) != ReportGroupType.Unknown;
        }

        public Task<bool> DoesTimelineRequireUpdateAsync(Report report, Timeline timeline, CancellationToken cancellationToken)
        {
            return Task.FromResult(!Equals(report.SubscriptionPosition, timeline.GetLastChangeId()));
        }

        public Task<Report[]> GetReportsAsync(CancellationToken cancellationToken)
        {
            return _activityReportDatabase.GetReportsAsync(cancellationToken);
        }

        public Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken)
        {
            return _activityReportDatabase.GetReportAsync(timelinePublishKey, cancellationToken);
        }

        /// <summary>
        /// Activity reports are written per timeline and need nothing done before a batch.
        /// </summary>
        public Task BeforeUpdateReportsAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken)
        {
            _activityReportDatabase.ClearCache();
            return Task.CompletedTask;
        }

        public Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return _activityReportDatabase.DeleteReportAsync(timelinePublishKey, timestamp, cancellationToken);
        }

        public Task CollectGarbageAsync(CancellationToken cancellationToken)
        {
            return _activityReportDatabase.CollectGarbageAsync(cancellationToken);
        }

        public void ClearCache()
        {
            _activityReportDatabase.ClearCache();
        }

        /// <summary>
        /// Only the last change of each entity counts; activity times are taken off under the
        /// groups the stored activity had and added under the groups it has now.
        /// </summary>
        public async Task<Report> UpdateReportAsync(Report report, Timeline timeline, Change[] changes, CancellationToken cancellationToken)
        {
            if (changes.Length == 0)
                return report;

            var entityDatabase = _activityReportDatabase.EntityReportDatabase;
            var schemaName = timeline.Schema.Type.Name;
            var lastChanges = changes.GroupBy(c => Tuple.Create(c.EntityType, c.EntityId)).Select(g => g.Last()).ToArray();
            Func<string, Change[]> changesOf = type => lastChanges.Where(c => c.EntityType == type).ToArray();
            Func<string, int[]> deletedOf = type => changesOf(type).Where(c => c.ChangeType == ChangeType.Delete).Select(c => c.EntityId).ToArray();
            Func<string, Change[]> writtenOf = type => changesOf(type).Where(c => c.ChangeType != ChangeType.Delete).ToArray();
            var key = timeline.PublishKey;

            var folders = writtenOf(EntityTypes.Folder).Select(c => CreateFolder(c.ChangeId, c.EntityId, c.NewValues)).ToArray();
            var activityChanges = changesOf(EntityTypes.Activity);
            var oldActivities = (await _activityReportDatabase.GetActivitiesByIdsAsync(key, activityChanges.Select(c => c.EntityId).ToArray(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(a => a.ActivityId);
            var activities = activityChanges.Where(c => c.ChangeType != ChangeType.Delete).Select(c => CreateActivity(c.ChangeId, c.EntityId, c.NewValues)).ToArray();

            // Group lists as stored and as they are after the changes.
            var listChanges = writtenOf(EntityTypes.GroupList);
            var oldListIds = oldActivities.Values.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value);
            var oldLists = (await entityDatabase.GetGroupListsAsync(key, oldListIds.Concat(activities.Where(a => a.GroupListId != null).Select(a => a.GroupListId.Value)).Distinct().ToArray(), cancellationToken).ConfigureAwait(false))
                .ToDictionary(l => l.GroupListId);
            var newLists = oldLists.Where(kv => !deletedOf(EntityTypes.GroupList).Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

            // Groups as stored and after the changes, for activities, list members and lists' keys.
            var groupChanges = writtenOf(EntityTypes.Group);
            var groupIds = oldActivities.Values.Concat(activities).Where(a => a.GroupId != null).Select(a => a.GroupId.Value)
                .Concat(oldLists.Values.SelectMany(l => l.GroupIds))
                .Concat(listChanges.SelectMany(c => c.NewValues.GetArrayOrDefault<int>("groupIds", new int[0])))
                .Distinct().ToArray();
            var oldGroups = (await entityDatabase.GetGroupsAsync(key, groupIds, cancellationToken).ConfigureAwait(false)).ToDictionary(g => g.GroupId);
            var folderIds = groupChanges.Select(c => c.NewValues.GetValueOrDefault<int?>("folderId", null)).Where(id => id != null).Select(id => id.Value).Distinct().ToArray();
            var folderKeys = folderIds.Length == 0 ? new Dictionary<int, string>() : (await entityDatabase.GetFoldersAsync(key, folderIds, cancellationToken).ConfigureAwait(false)).ToDictionary(f => f.FolderId, f => f.Key);
            folders.Each(f => folderKeys[f.FolderId] = f.Key);

            var groups = groupChanges.Select(c => CreateGroup(schemaName, c.ChangeId, c.EntityId, c.NewValues, folderKeys)).ToArray();
            var newGroups = oldGroups.Where(kv => !deletedOf(EntityTypes.Group).Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            groups.Each(g => newGroups[g.GroupId] = g);

            var groupLists = listChanges.Select(c => CreateGroupList(c.ChangeId, c.EntityId, c.NewValues, newGroups)).ToArray();
            groupLists.Each(l => newLists[l.GroupListId] = l);

            foreach (var a in activities.Where(a => a.Name == null))
            {
                a.Name = a.GroupListId != null ? newLists.GetValueOrDefault(a.GroupListId.Value)?.Name : a.GroupId != null ? newGroups.GetValueOrDefault(a.GroupId.Value)?.Name : null;
            }

            var groupTimeDeltas = new List<ActivityReportTimeDelta>();
            var groupListTimeDeltas = new List<ActivityReportTimeDelta>();
            foreach (var old in oldActivities.Values)
                AddTimeDeltas(old, -1, oldGroups, oldLists, groupTimeDeltas, groupListTimeDeltas);
            foreach (var a in activities)
                AddTimeDeltas(a, 1, newGroups, newLists, groupTimeDeltas, groupListTimeDeltas);

            var update = new ActivityReportUpdate(report, CreateTimeline(timeline), changes.Last().ChangeId,
                folders, deletedOf(EntityTypes.Folder),
                groups, deletedOf(EntityTypes.Group),
                groupLists, deletedOf(EntityTypes.GroupList),
                activities, activityChanges.Where(c => c.ChangeType == ChangeType.Delete && oldActivities.ContainsKey(c.EntityId)).Select(c => oldActivities[c.EntityId]).ToArray(),
                groupTimeDeltas.ToArray(), groupListTimeDeltas.ToArray());
            return await _activityReportDatabase.UpdateReportAsync(update, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Inactive time counts for no group. A tag activity counts its whole time for each tag of
        /// its combination, and once for the combination.
        /// </summary>
        private static void AddTimeDeltas(ActivityReportActivity activity, int sign, Dictionary<int, ReportGroup> groups, Dictionary<int, ReportGroupList> groupLists,
            List<ActivityReportTimeDelta> groupTimeDeltas, List<ActivityReportTimeDelta> groupListTimeDeltas)
        {
            if (activity.IsActive == false)
                return;

            var groupList = activity.GroupListId != null ? groupLists.GetValueOrDefault(activity.GroupListId.Value) : null;
            var groupIds = activity.GroupId != null ? new[] { activity.GroupId.Value } : groupList?.GroupIds ?? new int[0];
            var groupKeys = groupIds.Select(id => groups.GetValueOrDefault(id)).Where(g => g != null).Select(g => new ActivityReportCommonKey(g)).Distinct().ToArray();

            foreach (var hour in SqlActivityReportDatabase.GetActivityHours(activity))
            {
                var start = activity.StartTime.DateTime > hour ? activity.StartTime.DateTime : hour;
                var end = activity.EndTime.DateTime < hour.AddHours(1) ? activity.EndTime.DateTime : hour.AddHours(1);
                var seconds = sign * (int)Math.Round((end - start).TotalSeconds);
                if (seconds == 0)
                    continue;
                var reportHour = SharedDateTimeHelper.StartHour(hour);
                groupTimeDeltas.AddRange(groupKeys.Select(k => new ActivityReportTimeDelta { EntityId = activity.ActivityId, CommonKey = k, Hour = reportHour, DeltaSeconds = seconds }));
                if (groupList != null)
                    groupListTimeDeltas.Add(new ActivityReportTimeDelta { EntityId = activity.ActivityId, CommonKey = new ActivityReportCommonKey(groupList), Hour = reportHour, DeltaSeconds = seconds });
            }
        }

        public static ActivityReportActivity CreateActivity(RandomSequence changeId, int entityId, EntityValues values)
        {
            var timeInterval = values.GetActivityTimeInterval();
            return new ActivityReportActivity
            {
                ActivityId = entityId,
                Name = values.GetValueOrDefault<string>("name", null),
                GroupId = values.GetValueOrDefault<int?>("groupId", null),
                GroupListId = values.GetValueOrDefault<int?>("groupListId", null),
                IsActive = values.GetValueOrDefault<bool?>("isActive", null),
                IsBillable = values.GetValueOrDefault<bool?>("isBillable", null),
                StartTime = timeInterval.Start,
                EndTime = timeInterval.End,
                Notes = values.GetValueOrDefault<string>("notes", null),
                RelatedActivityId = values.GetValueOrDefault<int?>("relatedActivityId", null),
                CurrentChangeId = changeId
            };
        }

        private static ReportFolder CreateFolder(RandomSequence changeId, int entityId, EntityValues values)
        {
            return new ReportFolder
            {
                FolderId = entityId,
                Key = values.GetValueOrDefault<string>("key", null),
                Name = values.GetValueOrDefault<string>("name", null),
                Color = values.GetValueOrDefault<string>("color", null),
                CurrentChangeId = changeId
            };
        }

        private static ReportGroup CreateGroup(string schemaName, RandomSequence changeId, int entityId, EntityValues values, Dictionary<int, string> folderKeys)
        {
            var key = values.GetValueOrDefault<string>("key", null) ?? values.GetValueOrDefault<string>("name", null) ?? entityId.ToString();
            var folderId = values.GetValueOrDefault<int?>("folderId", null);
            var groupType = values.GetValueOrDefault<string>("groupType", null);
            return new ReportGroup
            {
                GroupId = entityId,
                ReportGroupType = (byte)ReportGroupTypeMap.GetGroupType(schemaName, groupType, folderId != null ? folderKeys.GetValueOrDefault(folderId.Value) : null),
                KeyHash = ReportHelper.CreateKeyHash(key),
                Key = key,
                Name = values.GetValueOrDefault<string>("name", null) ?? key,
                Color = values.GetValueOrDefault<string>("color", null),
                SkipColor = values.GetValueOrDefault<bool?>("skipColor", null) ?? false,
                Icon16 = values.GetValueOrDefault<byte[]>("icon16", null),
                Icon32 = values.GetValueOrDefault<byte[]>("icon32", null),
                FolderId = folderId,
                GroupType = groupType,
                IsBillable = values.GetValueOrDefault<bool?>("isBillable", null),
                CurrentChangeId = changeId
            };
        }

        /// <summary>
        /// A list without a key of its own is keyed by its groups' names, the way tag combinations
        /// are written.
        /// </summary>
        private static ReportGroupList CreateGroupList(RandomSequence changeId, int entityId, EntityValues values, Dictionary<int, ReportGroup> groups)
        {
            var groupIds = values.GetArrayOrDefault<int>("groupIds", new int[0]);
            var key = values.GetValueOrDefault<string>("key", null) ?? TagUtil.GetDisplayKey(groupIds.Select(id => groups.GetValueOrDefault(id)?.Name).Where(n => n != null));
            return new ReportGroupList
            {
                GroupListId = entityId,
                ReportGroupType = ActivityReportTables.GroupListTimeType,
                KeyHash = ReportHelper.CreateKeyHash(key),
                Key = key,
                Name = values.GetValueOrDefault<string>("name", null) ?? key,
                Color = values.GetValueOrDefault<string>("color", null),
                IsBillable = values.GetValueOrDefault<bool?>("isBillable", null),
                CurrentChangeId = changeId,
                GroupIds = groupIds
            };
        }

        private static ReportTimeline CreateTimeline(Timeline timeline)
        {
            return new ReportTimeline
            {
                TimelineKey = timeline.TimelineKey,
                PublishKey = timeline.PublishKey,
                Name = timeline.Name,
                SchemaName = timeline.Schema.Type.Name,
                SchemaVersion = timeline.Schema.Type.Version,
                BaseSchemaName = timeline.Schema.Type.BaseType?.Name,
                BaseSchemaVersion = timeline.Schema.Type.BaseType?.Version,
                OwnerId = timeline.OwnerId,
                EnvironmentId = timeline.EnvironmentId
            };
        }
    }
}
