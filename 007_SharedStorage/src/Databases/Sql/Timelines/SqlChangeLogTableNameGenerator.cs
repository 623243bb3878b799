/*
 * Each public method passes a two-letter kind code to one private builder, which joins the Cl_
 * prefix, the code, an underscore and the key.
 */
namespace Shared.Storage.Databases.Sql.Timelines;
public static class SqlChangeLogTableNameGenerator
{
	public static readonly string TableNamePrefix = "Cl_";

	public static string GetChangeLogChangeTableName(string changeLogKey) => GetChangeLogTableName("Ch", changeLogKey);

	public static string GetChangeLogContentTableName(string changeLogKey) => GetChangeLogTableName("Co", changeLogKey);

	public static string GetEntitySourceMapTableName(string changeLogKey) => GetChangeLogTableName("Sm", changeLogKey);
	
	/// <summary>
	/// For key "Orders", the content table name becomes "Cl_Co_Orders".
	/// </summary>
	private static string GetChangeLogTableName(string tableName, string changeLogKey) => TableNamePrefix + tableName + "_" + changeLogKey;
}
