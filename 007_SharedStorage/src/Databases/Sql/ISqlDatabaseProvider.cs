/*
 * Adapts one SQL engine: it resolves a database from a connection string, sorts engine exceptions
 * into known kinds, and supplies server-information SQL.
 */
using System;

namespace Shared.Storage.Databases.Sql {
    public enum SqlDatabaseExceptionType {
        Constraint,
        ReadOnly
    }

    public interface ISqlDatabaseProvider {
        [NotNull]
        ISqlDatabase GetDatabase([NotNull] string connectionString);

        /// <summary>
        /// A null result means the exception fits neither Constraint nor ReadOnly.
        /// </summary>
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);

        string GetServerInfoSql();
    }
}
