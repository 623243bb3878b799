/*
 * Describes the SQL table for user reports: one fixed column list is shared by every table, and
 * only the table name changes with the caller's prefix.
 */
namespace Shared.Storage.Reporting.UserReporting.Sql
{
    using Databases;

    public static class UserReportTables
    {
        private static readonly DbColumn[] UserTableColumns = new[]
        {
            DbColumn.Create<int>("UserId"),
            DbColumn.Create<string>("UserKey"),
            DbColumn.Create<string>("Username"),
            DbColumn.Create<string>("DisplayName"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<System.DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };

        public static DbTable UserTable(string tablePrefix)
        {
            // Prefix "Rpt_" gives a table named "Rpt_User"; a null prefix joins as empty, giving
            // "User".
            return DbTable.Create(tablePrefix + "User", UserTableColumns);
        }
    }
}
