/*
 * Builds SQLiteDatabaseUpdateProvider instances for any connection string. It passes itself
 * together with its temp-file handler and SQLite providers, so each provider can later create the
 * provider for its own backup copy through this same factory.
 */
using Oblatix.CyveTor.Common;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
	public class SQLiteDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
	{
		private readonly TempFileHandler _tempFileHandler;
		private readonly ISQLiteDatabaseProvider _provider;
		private readonly SQLiteDatabaseProvider _databaseProvider;

		public SQLiteDatabaseUpdateProviderFactory(TempFileHandler tempFileHandler, ISQLiteDatabaseProvider provider, SQLiteDatabaseProvider databaseProvider)
		{
			_tempFileHandler = tempFileHandler;
			_provider = provider;
			_databaseProvider = databaseProvider;
		}

		public virtual IDatabaseUpdaterProvider Create(string connectionString)
		{
			return new SQLiteDatabaseUpdateProvider(this, _tempFileHandler, _provider, _databaseProvider, connectionString);
		}
	}
}
