/*
 * Read side of a document store at the provider level. Each document is addressed by a type name
 * string and a DocumentQuery, and results come back as full rows, as metadata only, as timestamps
 * only, or as a count.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.DocumentDb {
	public interface IDocumentDatabaseProviderQueryable {
		Task<DocumentRow[]> QueryAsync([NotNull] string documentType, [NotNull]DocumentQuery query, CancellationToken cancellationToken);
		Task<DocumentMetadata[]> QueryMetadataAsync([NotNull] string documentType, [NotNull]DocumentQuery query, CancellationToken cancellationToken);
		Task<DocumentTimestamp[]> QueryTimestampsAsync([NotNull] string documentType, [NotNull]DocumentQuery query, CancellationToken cancellationToken);
		Task<int> CountAsync([NotNull] string documentType, [NotNull] DocumentQuery query, CancellationToken cancellationToken);

	}
}
