using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Documents of one database: each read opens its own connection and each write runs in its own
    /// transaction, unless the caller groups writes with BeginTransactionAsync.
    /// </summary>
    public class DocumentDatabase : IDocumentUpdatable
    {
        private readonly ISqlDatabase _database;
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ConcurrentDictionary<Type, AsyncLock> _locks = new ConcurrentDictionary<Type, AsyncLock>();

        public DocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase, string connectionString)
        {
            _database = databaseProvider.GetDatabase(connectionString);
            _documentDatabase = documentDatabase;
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            _documentDatabase.Configure(configuration);
        }

        /// <summary>
        /// A lock per document type, for callers that read and then write and must not interleave.
        /// </summary>
        public Task<IDisposable> Lock<T>()
        {
            return _locks.GetOrAdd(typeof(T), _ => new AsyncLock()).LockAsync(CancellationToken.None);
        }

        public async Task<DocumentDatabaseTransaction> BeginTransactionAsync(CancellationToken cancellationToken)
        {
            return new DocumentDatabaseTransaction(await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false), _documentDatabase);
        }

        public Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return ReadAsync(c => _documentDatabase.GetAsync<T>(c, query, cancellationToken), cancellationToken);
        }

        public Task<DocumentMetadata[]> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return ReadAsync(c => _documentDatabase.GetMetadataAsync<T>(c, query, cancellationToken), cancellationToken);
        }

        public Task<DocumentTimestamp[]> GetTimestampsAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return ReadAsync(c => _documentDatabase.GetTimestampsAsync<T>(c, query, cancellationToken), cancellationToken);
        }

        public Task<int> CountAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return ReadAsync(c => _documentDatabase.CountAsync<T>(c, query, cancellationToken), cancellationToken);
        }

        public Task<int?> GetCurrentSequenceValueAsync<T>(CancellationToken cancellationToken)
        {
            return ReadAsync(c => _documentDatabase.GetCurrentSequenceValueAsync<T>(c, cancellationToken), cancellationToken);
        }

        public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            return WriteAsync(t => _documentDatabase.CreateAsync(t, document, cancellationToken), cancellationToken);
        }

        public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            return WriteAsync(t => _documentDatabase.UpdateAsync(t, document, cancellationToken), cancellationToken);
        }

        public Task<T> UpdateTimestampAsync<T>(T document, CancellationToken cancellationToken)
        {
            return WriteAsync(t => _documentDatabase.UpdateTimestampAsync(t, document, cancellationToken), cancellationToken);
        }

        public Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return WriteAsync(t => _documentDatabase.DeleteAsync<T>(t, query, cancellationToken), cancellationToken);
        }

        private async Task<TResult> ReadAsync<TResult>(Func<IDatabaseConnection, Task<TResult>> read, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return await read(connection).ConfigureAwait(false);
        }

        private async Task<TResult> WriteAsync<TResult>(Func<IDatabaseTransaction, Task<TResult>> write, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var result = await write(transaction).ConfigureAwait(false);
                transaction.Commit();
                return result;
            }
        }
    }
}
