/*
 * Declares what a SQLite storage layer needs from a provider: reading and replacing the database
 * path in a connection string, creating a database, creating and opening connections, and
 * classifying exceptions.
 */
namespace Shared.Storage.SQLite
{
    using System;
    using System.Data.Common;
    using System.Threading;
    using System.Threading.Tasks;
    using Shared.Storage.Databases.Sql;

    public interface ISQLiteDatabaseProvider
    {
        string GetDatabasePath(string connectionString);
        string GetConnectionStringWithNewPath(string connectionString, string newPath);
        void CreateDatabase(string databasePath);
        DbConnection CreateConnection(string connectionString);
        Task<DbConnection> OpenAsync(DbConnection connection, CancellationToken cancellationToken);
        /// <summary>
        /// The nullable return lets an implementation report that an exception matches no
        /// SqlDatabaseExceptionType.
        /// </summary>
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
    }
}
