/*
 * Builds SQLite statement text for a report's timeline, folder, group, group list and group list
 * item rows. Each table name is the prefix given to the constructor plus a fixed suffix. The
 * methods only return strings; the caller runs them and binds the named parameters such as
 * @ReportId. Every statement except GetTimelinesSql is scoped to a single @ReportId. The read
 * methods can take lists of parameter names, which become IN filters. The garbage methods clear a
 * report's rows: the timeline in one delete, and the other tables in capped batches through
 * SQLiteReportDatabaseProviderHelper.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.SQLite.Reporting
{
    public class SQLiteEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
    {
        /// <summary>
        /// Pasted directly into the SQL text in front of every table name, with no quoting or
        /// escaping.
        /// </summary>
        private readonly string _tablePrefix;

        public DbTable GroupTable { get; }

        /// <summary>
        /// GroupTable is built from the same prefix, so it names the same group table that these
        /// statements use.
        /// </summary>
        public SQLiteEntityReportDatabaseProvider(string tablePrefix)
        {
            _tablePrefix = tablePrefix;
            GroupTable = ActivityReportTables.GroupTable(tablePrefix);
        }

        public string GetTimelinesSql()
        {
            return "select ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, " +
                "EnvironmentId, Other " +
                string.Format("from {0}Timeline", _tablePrefix);
        }

        public string GetTimelineSql()
        {
            return "select TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, " +
                "EnvironmentId, Other " +
                string.Format("from {0}Timeline where ReportId = @ReportId", _tablePrefix);
        }

        /// <summary>
        /// The column list and the values list are in the same order, so the caller must supply all
        /// eleven parameters.
        /// </summary>
        public string CreateTimelineSql()
        {
            return string.Format("insert into {0}Timeline ", _tablePrefix) +
                "(ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, " +
                "EnvironmentId, Other) values (@ReportId, @TimelineKey, @PublishKey, @Name, @SchemaName, @SchemaVersion, @BaseSchemaName, @BaseSchemaVersion, " +
                " @OwnerId, @EnvironmentId, @Other)";
        }

        /// <summary>
        /// ReportId, TimelineKey and PublishKey are not in the set list, so an update keeps them
        /// and only the descriptive columns change.
        /// </summary>
        public string UpdateTimelineSql()
        {
            return string.Format("update {0}Timeline set Name = @Name, SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, ", _tablePrefix) +
                "BaseSchemaName = @BaseSchemaName, BaseSchemaVersion = @BaseSchemaVersion, OwnerId = @OwnerId, EnvironmentId = @EnvironmentId, " +
                " Other = @Other where ReportId = @ReportId";
        }

        /// <summary>
        /// Unlike the other garbage methods, this has no batch cap and removes every timeline row
        /// for the report in one statement.
        /// </summary>
        public string CollectTimelineGarbageSql()
        {
            return string.Format("delete from {0}Timeline where ReportId = @ReportId", _tablePrefix);
        }

        public string GetFoldersSql(IEnumerable<string> folderIdParameters)
        {
            var folderIdCondition = folderIdParameters == null ? string.Empty : 
                string.Format(" and FolderId in ({0})", string.Join(",", folderIdParameters.Select(p => "@" + p)));

            // Key is written as [Key], bracket-quoted as an identifier. The same quoting is used
            // in every statement below.
            return string.Format("select FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from {0}Folder ", _tablePrefix) +
                string.Format("where ReportId = @ReportId{0}", folderIdCondition);
        }

        public string CreateFolderSql()
        {
            return string.Format("insert into {0}Folder(ReportId, FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence, ", _tablePrefix) +
                "CurrentChangeRandomValue, Other) values (@ReportId, @FolderId, @Key, @Name, @Color, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
        }

        public string UpdateFolderSql()
        {
            return string.Format("update {0}Folder set [Key] = @Key, Name = @Name, Color = @Color, SourceId = @SourceId, ", _tablePrefix) +
                "CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId " +
                "and FolderId = @FolderId";
        }

        public string DeleteFolderSql()
        {
            return string.Format("delete from {0}Folder where ReportId = @ReportId and FolderId = @FolderId", _tablePrefix);
        }

        /// <summary>
        /// This removes up to 1000 folder ids of the report per run, so it takes repeated runs to
        /// clear a large report.
        /// </summary>
        public string CollectFolderGarbageSql()
        {
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql(string.Format("{0}Folder", _tablePrefix), "FolderId");
        }

        public string GetGroupsSql(IEnumerable<string> groupIdParameters, IEnumerable<string> groupKeyHashParameters, 
            IEnumerable<string> folderIdParameters)
        {
            var groupIdCondition = groupIdParameters == null ? string.Empty :
                string.Format(" and GroupId in ({0})", string.Join(",", groupIdParameters.Select(p => "@" + p)));
            var groupKeyHashCondition = groupKeyHashParameters == null ? string.Empty :
                string.Format(" and KeyHash in ({0})", string.Join(",", groupKeyHashParameters.Select(p => "@" + p)));
            var folderIdCondition = folderIdParameters == null ? string.Empty :
                string.Format(" and FolderId in ({0})", string.Join(",", folderIdParameters.Select(p => "@" + p)));

            return "select GroupId, ReportGroupType, KeyHash, [Key], Name, Color, SkipColor, Icon16, Icon32, FolderId, GroupType, IsBillable, CommonId, SourceId, " +
                string.Format("CurrentChangeSequence,CurrentChangeRandomValue, Other from {0}Group ", _tablePrefix) +
                string.Format("where ReportId = @ReportId{0}{1}{2}", groupIdCondition, groupKeyHashCondition, folderIdCondition);
        }

        public string UpdateGroupSql()
        {
            return string.Format("update {0}Group set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, ", _tablePrefix) +
                "Name = @Name, Color = @Color, SkipColor = @SkipColor, Icon16 = @Icon16, Icon32 = @Icon32, FolderId = @FolderId, GroupType = @GroupType," +
                "IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, " +
                "CurrentChangeSequence = @CurrentChangeSequence,CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string DeleteGroupSql()
        {
            return string.Format("delete from {0}Group where ReportId = @ReportId and GroupId = @GroupId", _tablePrefix);
        }

        public string CollectGroupGarbageSql()
        {
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql(string.Format("{0}Group", _tablePrefix), "GroupId");
        }

        /// <summary>
        /// Both optional filters are joined with AND, and a null list skips its filter, in the same
        /// way as in GetGroupsSql.
        /// </summary>
        public string GetGroupListsSql(IEnumerable<string> groupListIdParameters, IEnumerable<string> keyHashParameters)
        {
            var groupListIdCondition = groupListIdParameters == null ? string.Empty :
                string.Format(" and GroupListId in ({0})", string.Join(",", groupListIdParameters.Select(p => "@" + p)));
            var keyHashCondition = keyHashParameters == null ? string.Empty :
                string.Format(" and KeyHash in ({0})", string.Join(",", keyHashParameters.Select(p => "@" + p)));

            return "select GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, " +
                string.Format("CurrentChangeSequence,CurrentChangeRandomValue, Other from {0}GroupList ", _tablePrefix) +
                string.Format("where ReportId = @ReportId{0}{1}", groupListIdCondition, keyHashCondition);
        }

        /// <summary>
        /// Returns item rows with their DisplayOrder but adds no ORDER BY, so any ordering is left
        /// to the caller.
        /// </summary>
        public string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters)
        {
            var groupListIdCondition = groupListIdParameters == null ? string.Empty :
                string.Format(" and GroupListId in ({0})", string.Join(",", groupListIdParameters.Select(p => "@" + p)));

            return string.Format("select GroupListId, GroupId, DisplayOrder from {0}GroupListItem ", _tablePrefix) +
                string.Format("where ReportId = @ReportId{0}", groupListIdCondition);
        }

        /// <summary>
        /// The subquery finds the lists that hold any of the given groups. The outer query then
        /// returns every item of those lists, including items for groups that were not asked about.
        /// groupIdParameters must not be null, since it is enumerated without a check.
        /// </summary>
        public string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return "select GroupListId, GroupId, DisplayOrder " +
                string.Format("from {0}GroupListItem where ReportId = @ReportId and GroupListId in (", _tablePrefix) +
                string.Format("select GroupListId from {0}GroupListItem where ReportId = @ReportId and ", _tablePrefix) +
                string.Format("GroupId in ({0}))", string.Join(",", groupIdParameters.Select(p => "@" + p)));
        }

        public string CreateGroupListSql()
        {
            return string.Format("insert into {0}GroupList(ReportId, GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, ", _tablePrefix) +
                "CurrentChangeSequence,CurrentChangeRandomValue, Other) values (@ReportId, @GroupListId, @ReportGroupType, @KeyHash, @Key, @Name, @Color, @IsBillable, @CommonId, @SourceId, @CurrentChangeSequence,@CurrentChangeRandomValue, @Other)";
        }

        public string UpdateGroupListSql()
        {
            return string.Format("update {0}GroupList set ReportGrouptype = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, ", _tablePrefix) +
                "Name = @Name, Color = @Color, IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue= @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId " +
                "and GroupListId = @GroupListId";
        }

        public string DeleteGroupListSql()
        {
            return string.Format("delete from {0}GroupList where ReportId = @ReportId and GroupListId = @GroupListId", _tablePrefix);
        }

        public string CreateGroupListItemSql()
        {
            return string.Format("insert into {0}GroupListItem(ReportId, GroupListId, GroupId, DisplayOrder) ", _tablePrefix) + 
                "values (@ReportId, @GroupListId, @GroupId, @DisplayOrder)";
        }

        /// <summary>
        /// Items have no id of their own here, so a list's items are removed all at once by
        /// GroupListId.
        /// </summary>
        public string DeleteGroupListItemsSql()
        {
            return string.Format("delete from {0}GroupListItem where ReportId = @ReportId and GroupListId = @GroupListId", _tablePrefix);
        }

        public string CollectGroupListGarbageSql()
        {
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql(string.Format("{0}GroupList", _tablePrefix), "GroupListId");
        }

        /// <summary>
        /// The batch is keyed on GroupListId, not on a row id. The subquery picks up to 1000 list
        /// ids, and the delete removes every item row of those lists, so one run can delete more
        /// than 1000 rows.
        /// </summary>
        public string CollectGroupListItemGarbageSql()
        {
            return SQLiteReportDatabaseProviderHelper.CollectTableGarbageSql(string.Format("{0}GroupListItem", _tablePrefix), "GroupListId");
        }
    }
}
