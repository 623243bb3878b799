using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Base of an engine's plain connection; the engine runs the statements, this builds the
    /// commands and hands the connection back once on dispose.
    /// </summary>
    public abstract class DatabaseConnection : IDatabaseConnection
    {
        private readonly Func<Type, DbType> _getDbType;
        private readonly Action<DbConnection> _releaseConnection;
        private bool _isDisposed;

        protected DatabaseConnection(ISqlDatabase database, DbConnection connection, Func<Type, DbType> getDbType, Action<DbConnection> releaseConnection)
        {
            Database = database;
            Connection = connection;
            _getDbType = getDbType;
            _releaseConnection = releaseConnection;
        }

        public ISqlDatabase Database { get; }

        public DbConnection Connection { get; }

        public abstract Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        public Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken)
        {
            return ExecuteNonQueryAsync(sql, null, cancellationToken);
        }

        public abstract Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);

        /// <summary>
        /// Rows are read lazily; the command stays open until the enumeration ends.
        /// </summary>
        public IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                    yield return DbCommandFactory.ReadValues(reader);
            }
        }

        public abstract Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        public Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken)
        {
            return ExecuteScalarAsync(sql, null, cancellationToken);
        }

        public abstract Task ExecuteScriptAsync(string script, CancellationToken cancellationToken);

        protected DbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            return DbCommandFactory.CreateCommand(Connection, null, sql, parameters, _getDbType);
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            _releaseConnection(Connection);
        }
    }
}
