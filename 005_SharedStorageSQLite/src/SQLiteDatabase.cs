/*
 * Wraps a SQLite connection source as an ISqlDatabase, handing out connections and transactions
 * built from caller-supplied open and release delegates. An optional AsyncLock, shared by every
 * instance given the same lock, serializes transactions and long-running queries. A transaction
 * holds that lock from before its connection is opened until its release callback runs.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using System.Reactive.Disposables;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabase : ISqlDatabase
    {
        /// <summary>
        /// Null for the non-pooled variant; this class then takes no lock at all.
        /// </summary>
        private readonly AsyncLock _transactionLock;
        private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
        private readonly Action<DbConnection> _releaseConnection;

        public SQLiteDatabase(AsyncLock transactionLock, Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection)
        {
            _transactionLock = transactionLock;
            _openConnectionAsync = openConnectionAsync;
            _releaseConnection = releaseConnection;
        }

        /// <summary>
        /// Without a lock this returns an already completed no-op disposable, so callers can use
        /// the result in a using block either way.
        /// </summary>
        public Task<IDisposable> LockForLongRunningQueryAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            return _transactionLock?.LockAsync(timeout, cancellationToken) ?? Task.FromResult<IDisposable>(Disposable.Empty);
        }

        /// <summary>
        /// Explicit interface members forward to the typed public methods, so callers of the
        /// concrete class get SQLite-specific return types.
        /// </summary>
        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        }

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
        {
            return await StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            var connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);
            // The wrapper receives the release delegate for handing the connection back to its
            // source.
            return new SQLiteDatabaseConnection(this, connection, _releaseConnection);
        }

        public async Task<SQLiteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            IDisposable acquiredCommitLock = null;
            // The lock is taken before any connection is opened, and without a timeout. A second
            // StartTransactionAsync on the same lock therefore waits until the first transaction's
            // release callback runs.
            acquiredCommitLock = _transactionLock != null ? await _transactionLock.LockAsync(cancellationToken).ConfigureAwait(false) : null;
            try
            {
                var transaction = await DatabaseTransactionHelper.StartTransactionAsync(_openConnectionAsync, _releaseConnection, c => c.BeginTransaction(), cancellationToken).ConfigureAwait(false);
                return new SQLiteDatabaseTransaction(this, transaction,
                                                     c =>
                                                     {
                                                         // On release the lock is freed first, then the
                                                         // connection is handed back.
                                                         acquiredCommitLock?.Dispose();
                                                         _releaseConnection(c);
                                                     });
            }
            catch
            {
                // If opening the connection or beginning the transaction fails, the lock is
                // released here. Otherwise it would stay held and block every later transaction on
                // this lock.
                acquiredCommitLock?.Dispose();
                throw;
            }
        }
    }
}
