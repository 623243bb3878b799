/*
 * A database unit of work that can be queried, takes bulk row inserts and batched statements, and
 * ends with Commit or Rollback; it is also disposable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases {
    public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable {
        void ExecuteAfterCommit(Action action);

        void Commit();
        void Rollback();
        Task InsertRowsAsync(DbTable table, [NotNull] DbRow[] rows, CancellationToken cancellationToken);
        Task<int> ExecuteNonQueryAsync([NotNull] IEnumerable<DbQuery> queries, CancellationToken cancellationToken);
    }
}
