using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// Base of an engine's transaction. Dispose rolls back what was not committed and hands the
    /// connection back once; actions queued by ExecuteAfterCommit run only after a commit.
    /// </summary>
    public abstract class DatabaseTransaction : IDatabaseTransaction
    {
        private readonly DbConnection _connection;
        private readonly Func<Type, DbType> _getDbType;
        private readonly Action<DbConnection> _releaseConnection;
        private readonly List<Action> _afterCommitActions = new List<Action>();
        private bool _isCompleted;
        private bool _isDisposed;

        protected DatabaseTransaction(ISqlDatabase database, DbTransaction transaction, Func<Type, DbType> getDbType, Action<DbConnection> releaseConnection)
        {
            Database = database;
            Transaction = transaction;
            // Kept here because the transaction forgets its connection once committed.
            _connection = transaction.Connection;
            _getDbType = getDbType;
            _releaseConnection = releaseConnection;
        }

        public ISqlDatabase Database { get; }

        public DbTransaction Transaction { get; }

        /// <summary>
        /// How many queries ExecuteNonQueryAsync(queries) sends in one command.
        /// </summary>
        protected virtual int QueryBatchSize => 50;

        public abstract Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        public Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken)
        {
            return ExecuteNonQueryAsync(sql, null, cancellationToken);
        }

        /// <summary>
        /// Returns the total count of affected rows.
        /// </summary>
        public async Task<int> ExecuteNonQueryAsync(IEnumerable<DbQuery> queries, CancellationToken cancellationToken)
        {
            var affected = 0;
            foreach (var batch in queries.Select((q, i) => new { q, i }).GroupBy(x => x.i / QueryBatchSize, x => x.q))
            {
                var sql = string.Join(";\n", batch.Select(q => q.Sql));
                var parameters = batch.SelectMany(q => q.Parameters).ToArray();
                affected += await ExecuteNonQueryAsync(sql, parameters, cancellationToken).ConfigureAwait(false);
            }
            return affected;
        }

        public abstract Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);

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

        public abstract Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);

        public void ExecuteAfterCommit(Action action)
        {
            _afterCommitActions.Add(action);
        }

        public void Commit()
        {
            Transaction.Commit();
            _isCompleted = true;
            foreach (var action in _afterCommitActions)
                action();
            _afterCommitActions.Clear();
        }

        public void Rollback()
        {
            _isCompleted = true;
            _afterCommitActions.Clear();
            Transaction.Rollback();
        }

        protected DbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            return DbCommandFactory.CreateCommand(_connection, Transaction, sql, parameters, _getDbType);
        }

        /// <summary>
        /// "insert into T (A, B) values (@p0_0, @p0_1), (@p1_0, @p1_1)" for two rows.
        /// </summary>
        protected string CreateInsertSql(DbTable table, int rowCount = 1)
        {
            var columns = string.Join(", ", table.Columns.Select(c => c.Name));
            var values = Enumerable.Range(0, rowCount)
                .Select(r => "(" + string.Join(", ", table.Columns.Select((c, i) => $"@p{r}_{i}")) + ")");
            return $"insert into {table.Name} ({columns}) values {string.Join(", ", values)}";
        }

        /// <summary>
        /// One parameter per column and row, in the order CreateInsertSql names them; values are
        /// set by the caller.
        /// </summary>
        protected DbQueryParameter[] CreateInsertCommandParameters(DbColumn[] columns, int rowCount)
        {
            return Enumerable.Range(0, rowCount)
                .SelectMany(r => columns.Select((c, i) => new DbQueryParameter($"p{r}_{i}", null, c.Type)))
                .ToArray();
        }

        public void Dispose()
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            try
            {
                if (!_isCompleted)
                    Transaction.Rollback();
            }
            catch (Exception e)
            {
                // A failed commit may have ended the transaction already; its own error is the one
                // the caller sees.
                ApplicationLog.WriteError(e);
            }
            finally
            {
                Transaction.Dispose();
                _releaseConnection(_connection);
            }
        }
    }
}
