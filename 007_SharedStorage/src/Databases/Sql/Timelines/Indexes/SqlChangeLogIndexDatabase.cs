using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Oblatix.CyveTor.Shared;
using Shared.Storage.DocumentDb;
using Shared.Storage.Timelines.ChangeLogs.Indexes;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    /// <summary>
    /// Index states are documents of type "ChangeLogIndex"; each index keeps its entries in its
    /// own table, created with the index's first save. The index databases save their entries and
    /// the index state in one transaction through this class.
    /// </summary>
    public class SqlChangeLogIndexDatabase : IChangeLogIndexDatabase
    {
        private readonly SqlDocumentDatabase _documentDatabase;
        private readonly ISqlChangeLogIndexDatabaseProvider _indexDatabaseProvider;

        public SqlChangeLogIndexDatabase(SqlDocumentDatabase documentDatabase, ISqlDatabaseProvider databaseProvider, ISqlChangeLogIndexDatabaseProvider indexDatabaseProvider)
        {
            _documentDatabase = documentDatabase;
            _indexDatabaseProvider = indexDatabaseProvider;
            Database = databaseProvider.GetDatabase(indexDatabaseProvider.ConnectionString);
            _documentDatabase.Configure(DocumentConfiguration.Create<ChangeLogIndexDto>()
                .SetDocumentType("ChangeLogIndex")
                .SetComputedId(x => GetId(x.ChangeLogKey, x.IndexName))
                .SetKey(x => x.ChangeLogKey, true)
                .SetIndex(x => x.IndexName, true)
                .DoNotSerialize(x => x.Timestamp)
                .SetComputedTimestamp(x => x.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetUpdateDocumentMetadata((dto, meta) =>
                {
                    dto.Timestamp = meta.Timestamp;
                    return dto;
                }));
        }

        private ISqlDatabase Database { get; }

        public Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return Database.OpenConnectionAsync(cancellationToken);
        }

        public Task<IDatabaseTransaction> OpenTransactionAsync(CancellationToken cancellationToken)
        {
            return Database.StartTransactionAsync(cancellationToken);
        }

        public string GetChangeLogIndexTableName(string changeLogKey, string indexName)
        {
            return _indexDatabaseProvider.GetChangeLogIndexTableName(changeLogKey, indexName);
        }

        public async Task<ChangeLogIndex[]> GetChangeLogIndexesAsync(CancellationToken cancellationToken)
        {
            using (var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _documentDatabase.GetAsync<ChangeLogIndexDto>(connection, DocumentQuery.All, cancellationToken).ConfigureAwait(false)).Select(CreateChangeLogIndex).ToArray();
        }

        public async Task<ChangeLogIndex> GetChangeLogIndexAsync(string changeLogKey, string indexName, CancellationToken cancellationToken)
        {
            using (var connection = await Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return (await _documentDatabase.GetAsync<ChangeLogIndexDto>(connection, DocumentQuery.All.WithIds(GetId(changeLogKey, indexName)), cancellationToken).ConfigureAwait(false))
                    .Select(CreateChangeLogIndex).SingleOrDefault();
        }

        public async Task<ChangeLogIndex> SaveChangeLogIndexAsync(ChangeLogIndex index, CancellationToken cancellationToken)
        {
            using (var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var savedIndex = await SaveChangeLogIndexAsync(transaction, index, null, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
                return savedIndex;
            }
        }

        /// <summary>
        /// An index not saved before gets its table from createTableScript, whose "{TableName}"
        /// is replaced with the index's table name.
        /// </summary>
        public async Task<ChangeLogIndex> SaveChangeLogIndexAsync(IDatabaseTransaction transaction, ChangeLogIndex index, string createTableScript, CancellationToken cancellationToken)
        {
            var dto = new ChangeLogIndexDto
            {
                ChangeLogKey = index.ChangeLogKey,
                IndexName = index.IndexName,
                FirstIndexedChangeId = index.FirstIndexedChangeId?.Format(),
                LastIndexedChangeId = index.LastIndexedChangeId?.Format(),
                Timestamp = index.Timestamp?.Format()
            };
            if (index.Timestamp == null)
            {
                if (createTableScript != null)
                    await transaction.ExecuteScriptAsync(createTableScript.Replace("{TableName}", GetChangeLogIndexTableName(index.ChangeLogKey, index.IndexName)), cancellationToken).ConfigureAwait(false);
                dto = await _documentDatabase.CreateAsync(transaction, dto, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                dto = await _documentDatabase.UpdateAsync(transaction, dto, cancellationToken).ConfigureAwait(false);
            }
            return CreateChangeLogIndex(dto);
        }

        public async Task DeleteChangeLogIndexAsync(string changeLogKey, string indexName, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var transaction = await Database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                if (await _documentDatabase.DeleteAsync<ChangeLogIndexDto>(transaction, DocumentQuery.All.WithIds(GetId(changeLogKey, indexName)).WithTimestamp(timestamp?.Format()), cancellationToken).ConfigureAwait(false) == 0)
                    throw new System.Data.DBConcurrencyException($"Change log index '{indexName}' of '{changeLogKey}' not deleted.");
                await transaction.ExecuteNonQueryAsync(_indexDatabaseProvider.DeleteTableSql(GetChangeLogIndexTableName(changeLogKey, indexName)), cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }

        private static string GetId(string changeLogKey, string indexName)
        {
            return changeLogKey + "/" + indexName;
        }

        private static ChangeLogIndex CreateChangeLogIndex(ChangeLogIndexDto dto)
        {
            return ChangeLogIndex.CreateFromValues(dto.ChangeLogKey, dto.IndexName, RandomSequence.Parse(dto.FirstIndexedChangeId), RandomSequence.Parse(dto.LastIndexedChangeId), RandomSequence.Parse(dto.Timestamp));
        }

        public class ChangeLogIndexDto
        {
            public string ChangeLogKey { get; set; }
            public string IndexName { get; set; }
            public string FirstIndexedChangeId { get; set; }
            public string LastIndexedChangeId { get; set; }
            public string Timestamp { get; set; }
        }
    }
}
