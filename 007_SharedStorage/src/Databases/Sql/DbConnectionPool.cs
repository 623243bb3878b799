using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql
{
    /// <summary>
    /// Keeps up to maxConnections open connections to one database. A caller waits while all are
    /// in use; idle connections beyond minConnections are closed after idleTimeout.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        private readonly Func<DbConnection> _createConnection;
        private readonly Func<DbConnection, CancellationToken, Task<DbConnection>> _openConnectionAsync;
        private readonly int _minConnections;
        private readonly TimeSpan _idleTimeout;
        private readonly SemaphoreSlim _semaphore;
        private readonly object _syncRoot = new object();
        private readonly List<(DbConnection Connection, DateTime ReleasedUtc)> _idleConnections = new List<(DbConnection, DateTime)>();

        public DbConnectionPool(Func<DbConnection> createConnection, Func<DbConnection, CancellationToken, Task<DbConnection>> openConnectionAsync, int minConnections, int maxConnections, TimeSpan idleTimeout, string name)
        {
            _createConnection = createConnection;
            _openConnectionAsync = openConnectionAsync;
            _minConnections = minConnections;
            _idleTimeout = idleTimeout;
            _semaphore = new SemaphoreSlim(maxConnections, maxConnections);
            Name = name;
        }

        public string Name { get; }

        public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                DbConnection connection = null;
                lock (_syncRoot)
                {
                    CloseExpiredConnections();
                    if (_idleConnections.Count > 0)
                    {
                        connection = _idleConnections[_idleConnections.Count - 1].Connection;
                        _idleConnections.RemoveAt(_idleConnections.Count - 1);
                    }
                }
                if (connection != null)
                    return connection;

                connection = _createConnection();
                try
                {
                    return await _openConnectionAsync(connection, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }
            }
            catch
            {
                _semaphore.Release();
                throw;
            }
        }

        public void ReleaseConnection(DbConnection connection)
        {
            lock (_syncRoot)
                _idleConnections.Add((connection, DateTime.UtcNow));
            _semaphore.Release();
        }

        /// <summary>
        /// Closes the idle connections, so the database file is no longer held open; connections
        /// in use are kept and the pool opens new ones when asked.
        /// </summary>
        public Task CloseAsync(CancellationToken cancellationToken)
        {
            DbConnection[] connections;
            lock (_syncRoot)
            {
                connections = _idleConnections.Select(c => c.Connection).ToArray();
                _idleConnections.Clear();
            }
            foreach (var connection in connections)
                connection.Dispose();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            CloseAsync(CancellationToken.None).Wait();
        }

        private void CloseExpiredConnections()
        {
            var expired = _idleConnections
                .Take(Math.Max(0, _idleConnections.Count - _minConnections))
                .Where(c => DateTime.UtcNow - c.ReleasedUtc > _idleTimeout)
                .ToArray();
            foreach (var connection in expired)
            {
                _idleConnections.Remove(connection);
                connection.Connection.Dispose();
            }
        }
    }
}
