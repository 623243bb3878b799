/*
 * Builds table definitions for category reporting storage. Two fixed column arrays are shared by
 * every table these methods create, and each method only changes the table name by putting a
 * caller-given prefix in front.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public static class CategoryReportTables
    {
        /// <summary>
        /// Names match ReportCategory's properties; Timestamp and Other become string columns
        /// instead of their object types.
        /// </summary>
        private static readonly DbColumn[] CategoryTableColumns =
        {
            DbColumn.Create<int>("CategoryId"),
            DbColumn.Create<string>("Name"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };

        /// <summary>
        /// Follows ReportCategoryGroup, except Key and KeyHash are named GroupKey and GroupKeyHash
        /// here.
        /// </summary>
        private static readonly DbColumn[] CategoryGroupTableColumns =
        {
            DbColumn.Create<string>("CategoryGroupId"),
            DbColumn.Create<byte>("ReportGroupType"),
            DbColumn.Create<string>("GroupKeyHash"),
            DbColumn.Create<string>("SchemaName"),
            DbColumn.Create<string>("GroupKey"),
            DbColumn.Create<int>("CategoryId"),
            DbColumn.Create<DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };

        public static DbTable CategoryTable(string tablePrefix)
        {
            // For example, prefix "Rpt_" gives "Rpt_Category"; a null prefix formats as empty,
            // giving "Category".
            return DbTable.Create(string.Format("{0}Category", tablePrefix), CategoryTableColumns);
        }

        public static DbTable CategoryGroupTable(string tablePrefix)
        {
            // The same prefix rule applies, so "Rpt_" gives "Rpt_CategoryGroup".
            return DbTable.Create(string.Format("{0}CategoryGroup", tablePrefix), CategoryGroupTableColumns);
        }
    }
}
