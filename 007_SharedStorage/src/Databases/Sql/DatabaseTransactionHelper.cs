using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql
{
    public static class DatabaseTransactionHelper
    {
        /// <summary>
        /// Opens a connection and begins a transaction on it; when beginning fails the connection
        /// is handed back before the error is rethrown.
        /// </summary>
        public static async Task<DbTransaction> StartTransactionAsync(Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection, Func<DbConnection, DbTransaction> beginTransaction, CancellationToken cancellationToken)
        {
            var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return beginTransaction(connection);
            }
            catch
            {
                releaseConnection(connection);
                throw;
            }
        }
    }
}
