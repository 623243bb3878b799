/*
 * Supplies SQL text for creating and querying a registry table, one string per operation.
 */
namespace Shared.Storage.DatabaseRegistry
{
	public interface IDatabaseRegistryTableProvider
	{
		string CreateScript();
		string TableExistsSql();
		string CreateSql();
		string UpdateSql();
		string GetByKeySql();
		string DeleteSql();
		string GetByKeyStartSql();
	}
}
