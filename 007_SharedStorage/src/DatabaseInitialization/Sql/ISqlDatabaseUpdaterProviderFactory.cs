/*
 * Builds an IDatabaseUpdaterProvider from a connection string for SQL databases.
 */
namespace Shared.Storage.DatabaseInitialization.Sql
{
	public interface ISqlDatabaseUpdaterProviderFactory
	{
		IDatabaseUpdaterProvider Create(string connectionString);
	}
}
