/*
 * Builds an index table name from the Cli_ prefix, the index name, an underscore and the change
 * log key; index "Ts" with key "Orders" gives "Cli_Ts_Orders".
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
	public static class SqlChangeLogIndexTableNameGenerator
	{
		public static readonly string TableNamePrefix = "Cli_";

		public static string GetChangeLogIndexTableName(string changeLogKey, string indexName)
		{
			return TableNamePrefix + indexName + "_" + changeLogKey;
		}
	}
}
