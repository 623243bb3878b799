/*
 * Supplies SQL text, one string per operation, for the report tables of timelines, folders,
 * groups, group lists and group list items; it returns the text and does not run it. Methods that
 * take string lists receive parameter names rather than values, so the returned SQL can refer to
 * as many parameters as the caller binds. Each kind of record has its own garbage collection
 * statement. GroupTable gives a table description for groups.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.Sql
{
    public interface ISqlEntityReportDatabaseProvider
    {
        // Timeline

        string GetTimelinesSql();

        string GetTimelineSql();

        string CreateTimelineSql();

        string UpdateTimelineSql();

        string CollectTimelineGarbageSql();

        // Folder

        string GetFoldersSql(
            IEnumerable<string> folderIdParameters);

        string CreateFolderSql();

        string UpdateFolderSql();

        string DeleteFolderSql();

        string CollectFolderGarbageSql();

        // Group

        DbTable GroupTable { get; }

        /// <summary>
        /// Takes parameter names for group ids, group key hashes and folder ids, so groups can be found
        /// by any of them.
        /// </summary>
        string GetGroupsSql(
            IEnumerable<string> groupIdParameters,
            IEnumerable<string> groupKeyHashParameters,
            IEnumerable<string> folderIdParameters);

        string UpdateGroupSql();

        string DeleteGroupSql();

        string CollectGroupGarbageSql();

        // GroupList

        string GetGroupListsSql(
            IEnumerable<string> groupListIdParameters,
            IEnumerable<string> keyHashParameters);

        string GetGroupListItemsSql(
            IEnumerable<string> groupListIdParameters);

        /// <summary>
        /// Selects items through the group ids that their lists contain, whereas
        /// GetGroupListItemsSql selects them by list id.
        /// </summary>
        string GetGroupListItemsForGroupListsContainingGroupIdsSql(
            IEnumerable<string> groupIdParameters);

        string CreateGroupListSql();

        string UpdateGroupListSql();
        
        string DeleteGroupListSql();

        string CreateGroupListItemSql();

        string DeleteGroupListItemsSql();

        string CollectGroupListGarbageSql();

        string CollectGroupListItemGarbageSql();
    }
}
