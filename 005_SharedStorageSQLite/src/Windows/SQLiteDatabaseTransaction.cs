/*
 * Runs commands inside one SQLite transaction, in the same way as SQLiteDatabaseConnection but
 * with commands bound to the transaction. InsertRowsAsync prepares one single-row insert command
 * for the table and reruns it for each row with new parameter values. The batch size this class
 * reports to its base is fixed at 1.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Database;
using Shared.Sp.Database;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite.Windows
{
	public class SQLiteDatabaseTransaction : DatabaseTransaction
	{
		protected override int QueryBatchSize => 1;

		public SQLiteDatabaseTransaction(SQLiteDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection) 
			: base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
		{
		}

		public override async Task EnumerateValuesAsync(
			string sql,
			DbQueryParameter[] parameters,
			int batchSize,
			Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady,
			CancellationToken cancellationToken)
		{
			using (var command = CreateCommand(sql, parameters))
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				await command.EnumerateValuesAsync(batchSize, onBatchReady, cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		public override async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = CreateCommand(sql, parameters))
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				return await command.ExecuteNonQueryAsync(cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		public override async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = CreateCommand(sql, parameters))
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				return await command.ExecuteScalarAsync(cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		public override async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
		{
			// An empty row array does nothing, and no command is prepared.
			if (!rows.Any())
				return;
			// Every row must have exactly one value per table column. All rows are checked before
			// any insert, so a bad row means nothing from this call is inserted.
			if (rows.Any(r => r.Count != table.Columns.Length))
				throw new ArgumentException($"Invalid number of columns. Expected {table.Columns.Length}.");

			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
			using (var command = CreateCommand(CreateInsertSql(table), CreateInsertCommandParameters(table.Columns, 1)))
			{
				foreach (var row in rows)
				{
					for (var i = 0; i < row.Count; i++)
					{
						// Null values are sent as DBNull.Value, which ADO.NET needs in order to
						// write SQL NULL.
						command.Parameters[i].Value = row[i] ?? DBNull.Value;
					}
					// Rows are inserted one statement at a time, in array order. If one fails, the
					// rows already inserted stay in the transaction until it is committed or
					// rolled back.
					await command.ExecuteNonQueryAsync(cts?.Token ?? cancellationToken).ConfigureAwait(false);
				}
			}
		}

		public override async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
		{
			using (var cts = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				await Transaction.ExecuteScriptAsync(script, false, cts?.Token ?? cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Same helper as in SQLiteDatabaseConnection: it returns null for tokens that cannot be
		/// cancelled.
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
