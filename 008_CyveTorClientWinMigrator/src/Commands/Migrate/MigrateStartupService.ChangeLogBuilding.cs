/*
 * Turns a batch of source activities into an ordered array of change-log entries, first creating
 * any groups, group lists and folders they reference that have no target mapping yet.
 * BuildChangeLog loads the missing source records in three stages: group lists, then groups
 * (including members of those lists), then the folders of those groups. It reports any ids the
 * reader did not return. For each activity it then calls TryMigrateGroup or TryMigrateGroupList,
 * which recurse down to TryMigrateFolder, so a folder's change precedes its group's, and groups
 * precede their list and the activity. All helpers share the mapping dictionaries, the by-ref
 * sequence and the entity counter, and move each migrated record out of its source dictionary and
 * into the target mapping.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using static CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting.ConsoleEntry;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Indexes;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using CyveTor.Storage;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public partial class MigrateStartupService : IStartupService
    {
        /// <summary>
        /// The target dictionaries map source ids to target entity ids and are filled in as records
        /// migrate. The ByKey dictionaries let source records with equal keys share one target
        /// entity. lastEntityId is the last id already used and is pre-incremented, so 10 makes the
        /// first new change id 11. Updates to rs and lastEntityId stay local to this call; the last
        /// change's EntityId shows where numbering ended.
        /// </summary>
        private Change[] BuildChangeLog(string timelineTypeName, ChangeLogSchema schema, SourceActivity[] items, Dictionary<int, int> targetFolders, Dictionary<int, int> targetGroups, Dictionary<int, int> targetGroupLists, Dictionary<int, string> groupNames, Dictionary<string, int> groupIdsByKey, Dictionary<string, int> groupListIdsByKey, Dictionary<int, int> activitiesEntityIdsByActivityId, RandomSequence rs, int lastEntityId, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only group lists with no target mapping are fetched, and Distinct makes each id
            // appear once in the request.
            var sourceGroupListIds = items
                .Where(n => n.GroupListId != null)
                .Select(n => n.GroupListId.Value)
                .Distinct()
                .Where(n => !targetGroupLists.ContainsKey(n))
                .ToArray();

            var sourceGroupLists = new Dictionary<int, SourceGroupList>();
            if (sourceGroupListIds.Any())
            {
                // Dictionary.Add throws if the reader yields the same GroupListId twice.
                sourceDatabaseReader.EnumerateGroups(sourceGroupListIds, cancellationToken).Each(
                    groupList => sourceGroupLists.Add(groupList.GroupListId, groupList));

                // Missing lists are only reported. Activities that reference them are skipped
                // later, because TryMigrateGroupList then finds them in neither dictionary.
                var missingGroupListIds = sourceGroupListIds.Where(n => !sourceGroupLists.ContainsKey(n)).ToArray();
                if (missingGroupListIds.Any())
                {
                    MigratorConsoleWriter.Write(
                        new Error(
                            $"Cannot find group lists with ids: {string.Join(", ", missingGroupListIds)}."));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Members of the fetched group lists are added here, so every group a list needs is
            // loaded before the loop runs.
            var sourceGroupIds = items
                .Where(n => n.GroupId != null)
                .Select(n => n.GroupId.Value)
                .Concat(sourceGroupLists.Values.SelectMany(n => n.GroupIds))
                .Distinct()
                .Where(n => !targetGroups.ContainsKey(n))
                .ToArray();

            var sourceGroups = new Dictionary<int, SourceGroup>();
            if (sourceGroupIds.Any())
            {
                sourceDatabaseReader.GetGroups(sourceGroupIds, cancellationToken).Each(
                    group => sourceGroups.Add(group.GroupId, group));

                var missingGroupIds = sourceGroupIds.Where(n => !sourceGroups.ContainsKey(n)).ToArray();
                if (missingGroupIds.Any())
                {
                    MigratorConsoleWriter.Write(
                        new Error($"Cannot find groups with ids: {string.Join(", ", missingGroupIds)}."));
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Folder ids come only from groups loaded above; folders of groups that are already
            // mapped are not fetched.
            var sourceFolderIds = sourceGroups.Values.Where(n => n.FolderId != null)
                .Select(n => n.FolderId.Value)
                .Distinct()
                .Where(n => !targetFolders.ContainsKey(n))
                .ToArray();

            var sourceFolders = new Dictionary<int, SourceFolder>();
            if (sourceFolderIds.Any())
            {
                sourceDatabaseReader.GetFolders(sourceFolderIds, cancellationToken).Each(folder =>
                    sourceFolders.Add(folder.FolderId, folder));

                // A missing folder is not fatal: TryMigrateFolder returns false and the group is
                // migrated without its folder.
                var missingFolderIds = sourceFolderIds.Where(n => !sourceFolders.ContainsKey(n)).ToArray();
                if (missingFolderIds.Any())
                {
                    MigratorConsoleWriter.Write(
                        new Error(
                            $"Cannot find folders with ids: {string.Join(", ", missingFolderIds)}."));
                }
            }

            var changes = new List<Change>();
            foreach (var item in items)
            {
                // Group and group list insert.
                if (item.GroupId != null)
                {
                    // When the group cannot be resolved, the whole activity is skipped and no
                    // activity change is emitted.
                    if (!TryMigrateGroup(timelineTypeName, schema, item.GroupId.Value, targetFolders, targetGroups,
                        groupNames, sourceGroups, sourceFolders, changes, groupIdsByKey,
                        ref rs, ref lastEntityId))
                    {
                        continue;
                    }
                }

                if (item.GroupListId != null)
                {
                    // When any inner group fails, the activity is skipped, but group changes
                    // already added for earlier inner groups stay in the list.
                    if (!TryMigrateGroupList(timelineTypeName, schema, item.GroupListId.Value, targetFolders,
                        targetGroups, targetGroupLists, groupNames, sourceGroupLists, sourceGroups, sourceFolders,
                        changes, groupIdsByKey, groupListIdsByKey, ref rs, ref lastEntityId))
                    {
                        continue;
                    }
                }

                // CreateActivity may return null, in which case the activity yields no change and
                // consumes no sequence value or entity id.
                var entityValues = EntityValueFactory.CreateActivity(timelineTypeName, item, groupNames,
                    targetGroups, targetGroupLists, activitiesEntityIdsByActivityId);
                if (entityValues != null)
                {
                    // Each change takes the next value from rs and the next entity id. Both are
                    // passed by ref through the helpers, so the order in which changes are added
                    // matches the order of their entity ids.
                    var activityChange = Change.CreateNew(rs = rs.Next(), EntityTypes.Activity, ++lastEntityId, entityValues);
                    changes.Add(activityChange);

                    // Only the application schema records the activity-to-entity mapping. Add
                    // throws if the same ActivityId occurs twice in items under that schema.
                    if (schema.Type.Name == ChangeLogSchemas.Application.Type.Name)
                    {
                        activitiesEntityIdsByActivityId.Add(item.ActivityId, activityChange.EntityId);
                    }
                }
            }

            return changes.ToArray();
        }

        private bool TryMigrateGroupList(string timelineTypeName, ChangeLogSchema schema, int groupListId,
            Dictionary<int, int> targetFolders, Dictionary<int, int> targetGroups,
            Dictionary<int, int> targetGroupLists, Dictionary<int, string> groupNames, Dictionary<int, SourceGroupList> sourceGroupLists,
            Dictionary<int, SourceGroup> sourceGroups, Dictionary<int, SourceFolder> sourceFolders,
            List<Change> changes, Dictionary<string, int> groupIdsByKey, Dictionary<string, int> groupListIdsByKey, ref RandomSequence rs, ref int lastEntityId)
        {
            SourceGroupList sourceGroupList;
            if (!sourceGroupLists.TryGetValue(groupListId, out sourceGroupList))
            {
                // Returns true for a list mapped before this call or migrated earlier in it, since
                // migration removes it from sourceGroupLists. It returns false for ids that were
                // never found.
                return targetGroupLists.ContainsKey(groupListId);
            }

            // Inner groups are migrated first so that targetGroups already holds their entity ids
            // when CreateGroupList reads them.
            foreach (var innerGroupId in sourceGroupList.GroupIds)
            {
                if (!TryMigrateGroup(timelineTypeName, schema, innerGroupId, targetFolders, targetGroups, groupNames,
                    sourceGroups, sourceFolders, changes, groupIdsByKey, ref rs, ref lastEntityId))
                {
                    return false;
                }
            }

            var entityValues = EntityValueFactory.CreateGroupList(sourceGroupList, targetGroups);
            // The key field holds target group ids joined by commas, so a list over groups 12 and
            // 15 has key "12,15". Two source lists resolving to the same ids in the same order
            // share one target list.
            var key = string.Join(",", entityValues.GetValue<int[]>(schema.EntityTypes[EntityTypes.GroupList].KeyFieldName));

            // A duplicate key maps this source list to the existing target list and emits no
            // change, so no sequence value or entity id is consumed.
            if (groupListIdsByKey.ContainsKey(key))
            {
                var existingGroupListId = groupListIdsByKey[key];
                sourceGroupLists.Remove(sourceGroupList.GroupListId);
                targetGroupLists.Add(sourceGroupList.GroupListId, existingGroupListId);
                return true;
            }

            var groupListChange = Change.CreateNew(rs = rs.Next(), EntityTypes.GroupList, ++lastEntityId, entityValues);
            changes.Add(groupListChange);
            groupListIdsByKey.Add(key, groupListChange.EntityId);
            // Removing the list from sourceGroupLists means later lookups of this id take the
            // early return and succeed through targetGroupLists.
            sourceGroupLists.Remove(sourceGroupList.GroupListId);
            targetGroupLists.Add(sourceGroupList.GroupListId, groupListChange.EntityId);
            return true;
        }

        private static bool TryMigrateGroup(string timelineTypeName, ChangeLogSchema schema, int groupId,
            Dictionary<int, int> targetFolders, Dictionary<int, int> targetGroups,
            Dictionary<int, string> groupNames, Dictionary<int, SourceGroup> sourceGroups,
            Dictionary<int, SourceFolder> sourceFolders, List<Change> changes, Dictionary<string, int> groupIdsByKey,
            ref RandomSequence rs, ref int lastEntityId)
        {
            SourceGroup sourceGroup;
            if (!sourceGroups.TryGetValue(groupId, out sourceGroup))
            {
                // Same rule as for group lists: already mapped means success, and an id never
                // loaded means failure.
                return targetGroups.ContainsKey(groupId);
            }

            // The && short-circuits, so a group without a folder never calls TryMigrateFolder. If
            // the folder cannot be migrated, the group is created without it instead of failing.
            var hasFolder = sourceGroup.FolderId != null && TryMigrateFolder(timelineTypeName, sourceGroup.FolderId.Value, targetFolders, sourceFolders, changes, ref rs, ref lastEntityId);

            var entityValues = EntityValueFactory.CreateGroup(timelineTypeName, hasFolder ? sourceGroup : sourceGroup.WithoutFolder(), targetFolders);
            // Groups are deduplicated on the schema's key field (a path string), not on source id.
            var path = entityValues.GetValue<string>(schema.EntityTypes[EntityTypes.Group].KeyFieldName);

            if (groupIdsByKey.ContainsKey(path))
            {
                var existingGroupId = groupIdsByKey[path];
                sourceGroups.Remove(sourceGroup.GroupId);
                targetGroups.Add(sourceGroup.GroupId, existingGroupId);

                // The name is found by scanning targetGroups for the first source id mapped to the
                // existing target id and reading that id's entry in groupNames. This costs a
                // linear pass per duplicate.
                var existingGroupName = groupNames[targetGroups.First(n => n.Value == existingGroupId).Key];

                groupNames.Add(sourceGroup.GroupId, existingGroupName);

                return true;
            }

            var groupChange = Change.CreateNew(rs = rs.Next(), EntityTypes.Group, ++lastEntityId, entityValues);
            changes.Add(groupChange);

            groupIdsByKey.Add(path, groupChange.EntityId);

            sourceGroups.Remove(sourceGroup.GroupId);
            targetGroups.Add(sourceGroup.GroupId, groupChange.EntityId);
            // The recorded name is the source group's Key, which later activity creation reads
            // through groupNames.
            groupNames.Add(sourceGroup.GroupId, sourceGroup.Key);

            return true;
        }

        private static bool TryMigrateFolder(string timelineTypeName, int folderId,
            Dictionary<int, int> targetFolders, Dictionary<int, SourceFolder> sourceFolders,
            List<Change> changes, ref RandomSequence rs, ref int lastEntityId)
        {
            SourceFolder sourceFolder;
            if (!sourceFolders.TryGetValue(folderId, out sourceFolder))
            {
                // Folders follow the same early-return rule as groups and group lists.
                return targetFolders.ContainsKey(folderId);
            }

            // Unlike groups and lists, folders are not deduplicated by key; each unmapped source
            // folder gets its own change.
            var folderChange = Change.CreateNew(rs = rs.Next(), EntityTypes.Folder, ++lastEntityId,
                EntityValueFactory.CreateFolder(timelineTypeName, sourceFolder));

            changes.Add(folderChange);

            sourceFolders.Remove(sourceFolder.FolderId);
            targetFolders.Add(sourceFolder.FolderId, folderChange.EntityId);
            return true;
        }

        public static EntityKeyItem CreateEntityKeyItem(Change change, ChangeLogSchema schema)
        {
            // Entity types whose schema has no key field yield null, so they get no key index
            // entry.
            var keyField = schema.EntityTypes[change.EntityType].KeyFieldName;

            // The index entry pairs the hashed key with the change's sequence and entity id.
            return keyField != null
                ? new EntityKeyItem(change.EntityType, ComputeEntityKeyHash(change.NewValues[keyField]),
                    change.ChangeId.Sequence, change.EntityId)
                : null;
        }

        private static string ComputeEntityKeyHash(object keyValue)
        {
            // The key value is first turned into a canonical string by
            // ChangeLogEntityKeyStringFactory and then hashed to a Base32 string.
            return HashHelper.GetHashAsBase32String(ChangeLogEntityKeyStringFactory.CreateKeyString(keyValue));
        }
    }
}
