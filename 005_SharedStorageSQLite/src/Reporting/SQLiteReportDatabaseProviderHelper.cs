/*
 * Builds a capped delete for a report. For example, ("pFolder","FolderId") removes rows whose
 * FolderId is among at most 1000 FolderIds selected for @ReportId.
 */
namespace Shared.Storage.SQLite.Reporting
{
    public static class SQLiteReportDatabaseProviderHelper
    {
        public static string CollectTableGarbageSql(string tableName, string keyColumnName)
        {
            return string.Format("delete from {0} where ReportId = @ReportId and {1} in ", 
                tableName, keyColumnName) +
                string.Format("(select {0} from {1} where ReportId = @ReportId limit 1000)", keyColumnName, tableName);
        }
    }
}
