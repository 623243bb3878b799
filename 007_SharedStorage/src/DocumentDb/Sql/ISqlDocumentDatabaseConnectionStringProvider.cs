/*
 * Exposes the connection string of the SQL document store, declared non-null.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb.Sql {
	public interface ISqlDocumentDatabaseConnectionStringProvider {
		[NotNull]
		string ConnectionString { get; }
	}
}
