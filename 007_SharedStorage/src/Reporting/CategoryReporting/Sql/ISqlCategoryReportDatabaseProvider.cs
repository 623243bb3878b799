/*
 * SQL and table descriptions for categories and category groups; each of the two has a DbTable, a
 * read-all query, an update statement, a delete by id parameters and a delete-all statement.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Reporting.CategoryReporting.Sql {
	public interface ISqlCategoryReportDatabaseProvider {
		DbTable CategoryTable { get; }
		DbTable CategoryGroupTable { get; }

		[NotNull]
		string GetAllCategoriesSql();
		[NotNull]
		string GetAllCategoryGroupsSql();
		string UpdateCategorySql();
		string UpdateCategoryGroupSql();

		string DeleteCategoriesSql([NotNull] IEnumerable<string> categoryIdParameters);

		string DeleteCategoryGroupsSql([NotNull] IEnumerable<string> categoryGroupIdParameters);
		string DeleteAllCategoriesSql();
		string DeleteAllCategoryGroupsSql();
	}
}
