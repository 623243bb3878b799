/*
 * Runs SQL against a database in several forms: non-query commands that return an int count,
 * single scalar results, whole scripts, or enumeration of rows where each row is an object array.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
	public interface IDatabaseQueryable
	{
		ISqlDatabase Database { get; }
		Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
		Task<int> ExecuteNonQueryAsync(string sql, CancellationToken cancellationToken);
		/// <summary>
		/// Rows are handed to onBatchReady as read-only lists sized by batchSize. The callback is
		/// asynchronous and receives the cancellation token.
		/// </summary>
		Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, System.Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);
		/// <summary>
		/// This is the synchronous counterpart. Because parameters are declared params, callers may
		/// leave them out entirely.
		/// </summary>
		IEnumerable<object[]> EnumerateValues(string sql, params DbQueryParameter[] parameters);
		Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
		Task<object> ExecuteScalarAsync(string sql, CancellationToken cancellationToken);
		Task ExecuteScriptAsync(string script, CancellationToken cancellationToken);
	}
}
