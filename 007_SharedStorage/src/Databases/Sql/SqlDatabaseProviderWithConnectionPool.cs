using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql
{
    /// <summary>
    /// One connection pool, and one database built on it, per connection string.
    /// </summary>
    public class SqlDatabaseProviderWithConnectionPool<T> : IDisposable
    {
        private readonly Func<string, DbConnectionPool> _createConnectionPool;
        private readonly Func<DbConnectionPool, T> _createDatabase;
        private readonly ConcurrentDictionary<string, Lazy<(DbConnectionPool Pool, T Database)>> _databases = new ConcurrentDictionary<string, Lazy<(DbConnectionPool, T)>>();

        public SqlDatabaseProviderWithConnectionPool(Func<string, DbConnectionPool> createConnectionPool, Func<DbConnectionPool, T> createDatabase)
        {
            _createConnectionPool = createConnectionPool;
            _createDatabase = createDatabase;
        }

        public T GetDatabase(string connectionString)
        {
            return _databases.GetOrAdd(connectionString, cs => new Lazy<(DbConnectionPool, T)>(() =>
            {
                var pool = _createConnectionPool(cs);
                return (pool, _createDatabase(pool));
            })).Value.Database;
        }

        public async Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            foreach (var database in _databases.Values.Where(d => d.IsValueCreated).ToArray())
                await database.Value.Pool.CloseAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            foreach (var database in _databases.Values.Where(d => d.IsValueCreated).ToArray())
                database.Value.Pool.Dispose();
        }
    }
}
