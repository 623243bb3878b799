/*
 * Typed document reads in which the type argument T picks the document type, so no type name
 * string is passed. The methods parallel the provider-level queries and add the current sequence
 * value for T.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Shared.Storage.DocumentDb {
	public interface IDocumentQueryable {
		Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken);
		Task<DocumentMetadata[]> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken);
		Task<DocumentTimestamp[]> GetTimestampsAsync<T>(DocumentQuery query, CancellationToken cancellationToken);
		Task<int> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken);
		Task<int?> GetCurrentSequenceValueAsync<T>(CancellationToken cancellationToken);
	}
}
