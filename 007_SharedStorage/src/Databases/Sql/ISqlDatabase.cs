/*
 * Entry point to one SQL database: it opens a plain connection or starts a transaction, both
 * asynchronously and cancellably.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases.Sql {
    public interface ISqlDatabase {
        Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);
        Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
    }
}
