/*
 * Produces SQL text for the category and category group tables, whose names are derived from a
 * prefix given at construction. Each statement carries named placeholders such as @Name, so the
 * caller must bind a value for every placeholder it uses. The delete methods build their
 * placeholders from parameter names the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class SqlCategoryReportDatabaseProvider : ISqlCategoryReportDatabaseProvider
    {
        /// <summary>
        /// Both table names are resolved once here, and every statement below reuses them.
        /// </summary>
        public SqlCategoryReportDatabaseProvider(string tablePrefix)
        {
            CategoryTable = CategoryReportTables.CategoryTable(tablePrefix);
            CategoryGroupTable = CategoryReportTables.CategoryGroupTable(tablePrefix);
        }

        public DbTable CategoryTable { get; }
        public DbTable CategoryGroupTable { get; }

        public string GetAllCategoriesSql() =>
            $"select CategoryId, Name, UpdatedUtcTime, Timestamp, Other from {CategoryTable.Name} ";

        public string GetAllCategoryGroupsSql() =>
            "select CategoryGroupId, ReportGroupType, GroupKeyHash, SchemaName, GroupKey, CategoryId, UpdatedUtcTime, Timestamp, Other " +
            $"from {CategoryGroupTable.Name}";

        /// <summary>
        /// Every non-key column is overwritten, so the caller must bind all five parameters,
        /// CategoryId included.
        /// </summary>
        public string UpdateCategorySql() =>
            $"update {CategoryTable.Name} set " +
            "Name = @Name, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where CategoryId = @CategoryId";

        public string UpdateCategoryGroupSql() =>
            $"update {CategoryGroupTable.Name} set " +
            "ReportGroupType = @ReportGroupType, GroupKeyHash = @GroupKeyHash, SchemaName = @SchemaName, GroupKey = @GroupKey, CategoryId = @CategoryId, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other " +
            "where CategoryGroupId = @CategoryGroupId";

        public string DeleteCategoriesSql(IEnumerable<string> categoryIdParameters) =>
            $"delete from {CategoryTable.Name} " +
            $"where CategoryId in ({String.Join(", ", categoryIdParameters.Select(p => "@" + p))})";

        public string DeleteCategoryGroupsSql(IEnumerable<string> categoryGroupIdParameters) =>
            $"delete from {CategoryGroupTable.Name} " +
            $"where CategoryGroupId in ({String.Join(", ", categoryGroupIdParameters.Select(p => "@" + p))})";

        /// <summary>
        /// With no where clause, this removes every row.
        /// </summary>
        public string DeleteAllCategoriesSql() => $"delete from {CategoryTable.Name}";

        public string DeleteAllCategoryGroupsSql() => $"delete from {CategoryGroupTable.Name}";
    }
}
