/*
 * Adds typed writes to the reads: create, update and timestamp update each take a T and return a
 * T, while delete takes a query and returns an int.
 */
using System.Threading.Tasks;
using System.Threading;

namespace Shared.Storage.DocumentDb {
	public interface IDocumentUpdatable : IDocumentQueryable {
		Task<T> CreateAsync<T>([NotNull] T document, CancellationToken cancellationToken);
		Task<T> UpdateAsync<T>([NotNull] T document, CancellationToken cancellationToken);
		Task<T> UpdateTimestampAsync<T>([NotNull] T document, CancellationToken cancellationToken);
		Task<int> DeleteAsync<T>([NotNull] DocumentQuery query, CancellationToken cancellationToken);
	}
}
