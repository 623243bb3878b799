using System.Collections.Generic;
using System.Linq;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    /// <summary>
    /// Field values of the change-log entities made from source rows. References to folders,
    /// groups and group lists are the target entity ids they were migrated to.
    /// </summary>
    public static class EntityValueFactory
    {
        public static void CreateFolderValues(string timelineTypeName, SourceFolder folder, out string path, out string name, out string color)
        {
            path = folder.Key;
            name = folder.DisplayName;
            color = folder.Color.ToString();
        }

        public static void CreateGroupValues(string timelineTypeName, SourceGroup group, out string name, out string displayName, out string textData,
            out KeyValuePair<string, object>[] values)
        {
            name = group.Key;
            displayName = group.DisplayName;
            textData = group.TextData;
            values = new[]
            {
                new KeyValuePair<string, object>("key", name),
                new KeyValuePair<string, object>("name", displayName),
                new KeyValuePair<string, object>("color", group.Color),
            };
        }

        public static EntityValues CreateFolder(string timelineTypeName, SourceFolder folder)
        {
            CreateFolderValues(timelineTypeName, folder, out var path, out var name, out _);
            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("key", path),
                new KeyValuePair<string, object>("name", name),
                new KeyValuePair<string, object>("color", folder.Color));
        }

        public static EntityValues CreateGroup(string timelineTypeName, SourceGroup group, Dictionary<int, int> targetFolders)
        {
            CreateGroupValues(timelineTypeName, group, out _, out _, out _, out var values);
            var extra = new List<KeyValuePair<string, object>>();
            // Only the group-list schema keeps skipColor on groups.
            if (ChangeLogSchemas.Get(timelineTypeName)?.EntityTypes[EntityTypes.Group].Fields.ContainsKey("skipColor") == true)
                extra.Add(new KeyValuePair<string, object>("skipColor", group.SkipColor));
            if (group.FolderId != null)
                extra.Add(new KeyValuePair<string, object>("folderId", targetFolders[group.FolderId.Value]));
            return EntityValues.CreateNonNullValues(values.Concat(extra).ToArray());
        }

        public static EntityValues CreateGroupList(SourceGroupList groupList, Dictionary<int, int> targetGroups)
        {
            // Sorted, so lists holding the same groups get the same key.
            return EntityValues.CreateNonNullValues(
                new KeyValuePair<string, object>("groupIds", groupList.GroupIds.Select(id => targetGroups[id]).Distinct().OrderBy(id => id).ToArray()),
                new KeyValuePair<string, object>("color", groupList.Color));
        }

        /// <summary>
        /// Null when the activity has no time span or its group or group list was not migrated.
        /// </summary>
        public static EntityValues CreateActivity(string timelineTypeName, SourceActivity activity, Dictionary<int, string> groupNames,
            Dictionary<int, int> targetGroups, Dictionary<int, int> targetGroupLists, Dictionary<int, int> activityEntityIds)
        {
            var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.Start, activity.End);
            if (timeInterval == null)
                return null;

            var values = new List<KeyValuePair<string, object>>
            {
                timeInterval.CreateFieldValue(),
                new KeyValuePair<string, object>("notes", string.IsNullOrEmpty(activity.Notes) ? null : activity.Notes),
                new KeyValuePair<string, object>("isActive", false),
            };
            if (activity.GroupListId != null)
            {
                if (!targetGroupLists.TryGetValue(activity.GroupListId.Value, out var groupListId))
                    return null;
                values.Add(new KeyValuePair<string, object>("groupListId", groupListId));
            }
            else
            {
                if (activity.GroupId == null || !targetGroups.TryGetValue(activity.GroupId.Value, out var groupId))
                    return null;
                values.Add(new KeyValuePair<string, object>("groupId", groupId));
                values.Add(new KeyValuePair<string, object>("name", activity.Name));
            }
            return EntityValues.CreateNonNullValues(values.ToArray());
        }
    }
}
