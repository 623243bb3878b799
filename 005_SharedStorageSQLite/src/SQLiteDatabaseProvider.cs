/*
 * Turns SQLite connection strings into SQLiteDatabase instances and leaves platform work, such as
 * creating and opening connections and classifying exceptions, to the injected
 * ISQLiteDatabaseProvider. For pooled access, a SqlDatabaseProviderWithConnectionPool calls back
 * into this class to build a DbConnectionPool per connection string and a SQLiteDatabase per pool.
 * Each pool is paired with one AsyncLock, so transactions against the same pool are serialized.
 */
using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Logging;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseProvider : ISqlDatabaseProvider, IDisposable
   {
        private readonly SqlDatabaseProviderWithConnectionPool<SQLiteDatabase> _databaseProviderWithConnectionPool;
        /// <summary>
        /// One transaction lock per pool; GetOrAdd makes every SQLiteDatabase built for the same
        /// pool share the same lock.
        /// </summary>
        private readonly ConcurrentDictionary<DbConnectionPool, AsyncLock> _transactionLockByConnectionPool = new ConcurrentDictionary<DbConnectionPool, AsyncLock>();
        private readonly object _syncRoot = new object();
        private bool _isDisposed = false;
        private readonly ISQLiteDatabaseProvider _databaseProvider;

        public SQLiteDatabaseProvider(ISQLiteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
            _databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<SQLiteDatabase>(CreateConnectionPoolFromConnectionString, CreateDatabaseFromConnectionPool);
        }

        ISqlDatabase ISqlDatabaseProvider.GetDatabase(string connectionString)
        {
            return _databaseProviderWithConnectionPool.GetDatabase(connectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            return _databaseProvider.GetExceptionType(ex);
        }

        public string GetServerInfoSql()
        {
            // The query concatenates the literal prefix with the version reported by the running
            // SQLite library.
            return "select 'SQLite ' || sqlite_version()";
        }

        /// <summary>
        /// Each open creates and opens a new connection on a thread-pool thread, and each release
        /// disposes it. With a null lock, transactions and long-running queries on this database
        /// take no lock.
        /// </summary>
        public SQLiteDatabase GetNonConnectionPooledDatabase(string connectionString)
        {
            return new SQLiteDatabase(null, 
                                      ct => Task.Run(() =>
                                                     {
                                                         var connection = _databaseProvider.CreateConnection(connectionString);
                                                         _databaseProvider.OpenAsync(connection, CancellationToken.None).Wait();
                                                         return connection;
                                                     }, ct), 
                                      c => c.Dispose());
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
        }

        /// <summary>
        /// The flag, checked under _syncRoot, ensures the pool provider is disposed at most once,
        /// even with concurrent callers.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_isDisposed)
                    return;

                _databaseProviderWithConnectionPool.Dispose();
                _isDisposed = true;
            }
        }

        private DbConnectionPool CreateConnectionPoolFromConnectionString(string connectionString)
        {
            // The pool name is "SQLite:" plus the database file name without its extension, taken
            // from the path the platform provider extracts from the connection string.
            return new DbConnectionPool(() => _databaseProvider.CreateConnection(connectionString),
                                        (c, ct) => _databaseProvider.OpenAsync(c, ct), 1, 10, TimeSpan.FromMinutes(1),
                                        $"SQLite:{Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionString))}");
        }

        private SQLiteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
        {
            return new SQLiteDatabase(_transactionLockByConnectionPool.GetOrAdd(connectionPool, _ => new AsyncLock()), connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
        }
    }
}
