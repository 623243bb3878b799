using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Document reads and writes in one database transaction; disposing it without CommitAsync
    /// rolls the writes back.
    /// </summary>
    public class DocumentDatabaseTransaction : IDocumentUpdatable, IDisposable
    {
        private readonly IDatabaseTransaction _transaction;
        private readonly SqlDocumentDatabase _documentDatabase;

        public DocumentDatabaseTransaction(IDatabaseTransaction transaction, SqlDocumentDatabase documentDatabase)
        {
            _transaction = transaction;
            _documentDatabase = documentDatabase;
        }

        public Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken) => _documentDatabase.GetAsync<T>(_transaction, query, cancellationToken);

        public Task<DocumentMetadata[]> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken) => _documentDatabase.GetMetadataAsync<T>(_transaction, query, cancellationToken);

        public Task<DocumentTimestamp[]> GetTimestampsAsync<T>(DocumentQuery query, CancellationToken cancellationToken) => _documentDatabase.GetTimestampsAsync<T>(_transaction, query, cancellationToken);

        public Task<int> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken) => _documentDatabase.CountAsync<T>(_transaction, query, cancellationToken);

        public Task<int?> GetCurrentSequenceValueAsync<T>(CancellationToken cancellationToken) => _documentDatabase.GetCurrentSequenceValueAsync<T>(_transaction, cancellationToken);

        public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken) => _documentDatabase.CreateAsync(_transaction, document, cancellationToken);

        public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken) => _documentDatabase.UpdateAsync(_transaction, document, cancellationToken);

        public Task<T> UpdateTimestampAsync<T>(T document, CancellationToken cancellationToken) => _documentDatabase.UpdateTimestampAsync(_transaction, document, cancellationToken);

        public Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken) => _documentDatabase.DeleteAsync<T>(_transaction, query, cancellationToken);

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            _transaction.Commit();
            return Task.CompletedTask;
        }

        public Task RollbackAsync(CancellationToken cancellationToken)
        {
            _transaction.Rollback();
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _transaction.Dispose();
        }
    }
}
