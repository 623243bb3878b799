/*
 * Runs commands on one SQLite connection outside a transaction. Each command is created through
 * the base DatabaseConnection, with types mapped by DbTypeMap.GetDbType, and is disposed when its
 * call finishes. A linked cancellation token source is created only for tokens that can be
 * cancelled; otherwise the caller's token is used directly.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Database;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite.Windows
{
	public class SQLiteDatabaseConnection : DatabaseConnection
	{
		public SQLiteDatabaseConnection(SQLiteDatabase database, DbConnection connection, Action<DbConnection> releaseConnection)
			: base(database, connection, DbTypeMap.GetDbType, releaseConnection)
		{
		}

		public override async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = CreateCommand(sql, parameters))
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				return await command.ExecuteNonQueryAsync(cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		public override async Task EnumerateValuesAsync(
			string sql,
			DbQueryParameter[] parameters,
			int batchSize,
			Func<System.Collections.Generic.IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
		{
			using (var command = CreateCommand(sql, parameters))
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				await command.EnumerateValuesAsync(batchSize, onBatchReady, cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		public override async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = CreateCommand(sql, parameters))
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				return await command.ExecuteScalarAsync(cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		public override async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
		{
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				await Connection.ExecuteScriptAsync(script, cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns a linked source only when the token can be cancelled, so CancellationToken.None
		/// allocates nothing; the using blocks above accept the null result.
		/// </summary>
		private static CancellationTokenSource CreateCancellationTokenSourceIfNeeded(CancellationToken cancellationToken)
		{
			if (!cancellationToken.CanBeCanceled)
			{
				return null;
			}

			return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		}
	}
}
