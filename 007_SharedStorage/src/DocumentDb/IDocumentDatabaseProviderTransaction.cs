/*
 * Write side of a document store within one transaction, which can also read through the queryable
 * interface it extends. Create takes a sequence name and update takes a new timestamp string, and
 * both return the stored document's metadata. Delete selects documents by query and returns an
 * int. The transaction ends with CommitAsync or RollbackAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb {
	public interface IDocumentDatabaseProviderTransaction : IDisposable, IDocumentDatabaseProviderQueryable {
		Task<DocumentMetadata> CreateAsync([NotNull] string documentType, [NotNull] DocumentRow row, string sequenceName, string newTimestamp, CancellationToken cancellationToken);
		Task<DocumentMetadata> UpdateAsync([NotNull] string documentType, [NotNull] DocumentRow row, string newTimestamp, CancellationToken cancellationToken);
		Task<DocumentMetadata> UpdateTimestampAsync([NotNull] string documentType, [NotNull] DocumentMetadata metadata, string newTimestamp, CancellationToken cancellationToken);
		Task<int> DeleteAsync([NotNull] string documentType, [NotNull] DocumentQuery query, CancellationToken cancellationToken);

		/// <summary>
		/// The nullable result keeps a missing sequence value distinct from zero.
		/// </summary>
		Task<int?> GetCurrentSequenceValueAsync([NotNull] string sequenceName, CancellationToken cancellationToken);

		Task CommitAsync(CancellationToken cancellationToken);
		Task RollbackAsync(CancellationToken cancellationToken);
	}
}
