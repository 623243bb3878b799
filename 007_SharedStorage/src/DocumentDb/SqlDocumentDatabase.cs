using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Stores configured document types as rows of the Document table, through a queryable the
    /// caller opens. Metadata (id, key, index, owner, timestamp, update time) is kept in columns,
    /// the rest as JSON. Updates and deletes by timestamp fail when the row was changed since.
    /// </summary>
    public class SqlDocumentDatabase
    {
        private const int ReadBatchSize = 1000;

        private readonly ISqlDocumentDatabaseProvider _provider;
        private readonly ISqlSequence _sequence;
        private readonly ConcurrentDictionary<Type, DocumentConfiguration> _configurations = new ConcurrentDictionary<Type, DocumentConfiguration>();
        private readonly JsonSerializerSettings _jsonSettings;

        public SqlDocumentDatabase(ISqlDocumentDatabaseProvider provider, ISqlSequence sequence)
        {
            _provider = provider;
            _sequence = sequence;
            _jsonSettings = new JsonSerializerSettings { ContractResolver = new DocumentContractResolver(t => _configurations.TryGetValue(t, out var c) ? c : null) };
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            _configurations[typeof(T)] = configuration;
        }

        public async Task<T[]> GetAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var rows = await QueryAsync(queryable, _provider.QuerySql(query), configuration.DocumentType, query, cancellationToken).ConfigureAwait(false);
            return rows.Select(r => CreateDocument(configuration, r[6] as string, CreateMetadata(r))).ToArray();
        }

        public async Task<DocumentMetadata[]> GetMetadataAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            var rows = await QueryAsync(queryable, _provider.QueryMetadataSql(query), GetConfiguration<T>().DocumentType, query, cancellationToken).ConfigureAwait(false);
            return rows.Select(CreateMetadata).ToArray();
        }

        public async Task<DocumentTimestamp[]> GetTimestampsAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            var rows = await QueryAsync(queryable, _provider.QueryTimestampsSql(query), GetConfiguration<T>().DocumentType, query, cancellationToken).ConfigureAwait(false);
            return rows.Select(r => new DocumentTimestamp(r[0]?.ToString(), r[1] as string)).ToArray();
        }

        public async Task<int> CountAsync<T>(IDatabaseQueryable queryable, DocumentQuery query, CancellationToken cancellationToken)
        {
            var count = await queryable.ExecuteScalarAsync(_provider.CountSql(query), CreateQueryParameters(GetConfiguration<T>().DocumentType, query), cancellationToken).ConfigureAwait(false);
            return Convert.ToInt32(count);
        }

        /// <summary>
        /// Null for documents without an id sequence or before the first id was taken.
        /// </summary>
        public Task<int?> GetCurrentSequenceValueAsync<T>(IDatabaseQueryable queryable, CancellationToken cancellationToken)
        {
            var sequenceName = GetConfiguration<T>().ActualSequenceName;
            return sequenceName == null ? Task.FromResult<int?>(null) : _sequence.GetCurrentValueAsync(queryable, sequenceName, cancellationToken);
        }

        /// <summary>
        /// A document without an id (null, or 0 for an int id) takes the next value of its id
        /// sequence; a single-instance document uses its document type as id.
        /// </summary>
        public async Task<T> CreateAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var id = GetId(configuration, document);
            if (id == null && configuration.ActualSequenceName != null)
                id = (await _sequence.GetNextValueAsync(transaction, configuration.ActualSequenceName, 1, false, cancellationToken).ConfigureAwait(false)).ToString();
            if (id == null && configuration.IsSingleInstanceDocument)
                id = configuration.DocumentType;
            if (id == null)
                throw new InvalidOperationException($"Document of type '{configuration.DocumentType}' has no id.");

            var metadata = CreateMetadata(configuration, document, id, configuration.CreateNewTimestamp?.Invoke(GetTimestamp(configuration, document)));
            await transaction.ExecuteNonQueryAsync(_provider.CreateDocumentSql(), new[]
            {
                DbQueryParameter.Create("Id", id),
                new DbQueryParameter("Key", metadata.Key, typeof(string)),
                new DbQueryParameter("IndexValue", metadata.Index, typeof(string)),
                new DbQueryParameter("Owner", metadata.Owner, typeof(string)),
                new DbQueryParameter("Timestamp", metadata.Timestamp, typeof(string)),
                new DbQueryParameter("Content", GetContent(configuration, document), typeof(string)),
                DbQueryParameter.Create("DocumentType", configuration.DocumentType),
                DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime)
            }, cancellationToken).ConfigureAwait(false);

            return ApplyMetadata(configuration, document, metadata);
        }

        /// <summary>
        /// Throws DBConcurrencyException when the document is gone or, for a document that carries
        /// a timestamp, was changed since that timestamp was read; one carrying none is not compared.
        /// </summary>
        public async Task<T> UpdateAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var id = GetRequiredId(configuration, document);
            var currentTimestamp = GetTimestamp(configuration, document);
            var hasKey = configuration.Key != null || configuration.GetKey != null;
            var hasTimestamp = configuration.CreateNewTimestamp != null && currentTimestamp != null;

            var metadata = CreateMetadata(configuration, document, id, configuration.CreateNewTimestamp?.Invoke(currentTimestamp));
            var parameters = new List<DbQueryParameter>
            {
                DbQueryParameter.Create("Id", id),
                new DbQueryParameter("IndexValue", metadata.Index, typeof(string)),
                new DbQueryParameter("Owner", metadata.Owner, typeof(string)),
                new DbQueryParameter("NewTimestamp", metadata.Timestamp, typeof(string)),
                new DbQueryParameter("Content", GetContent(configuration, document), typeof(string)),
                DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime),
                DbQueryParameter.Create("DocumentType", configuration.DocumentType)
            };
            if (hasKey)
                parameters.Add(new DbQueryParameter("Key", metadata.Key, typeof(string)));
            if (hasTimestamp)
                parameters.Add(new DbQueryParameter("Timestamp", currentTimestamp, typeof(string)));

            if (await transaction.ExecuteNonQueryAsync(_provider.UpdateDocumentSql(hasKey, hasTimestamp), parameters.ToArray(), cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Document '{configuration.DocumentType}/{id}' was changed or deleted.");

            return ApplyMetadata(configuration, document, metadata);
        }

        public async Task<T> UpdateTimestampAsync<T>(IDatabaseTransaction transaction, T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var id = GetRequiredId(configuration, document);
            var currentTimestamp = GetTimestamp(configuration, document);
            var hasTimestamp = configuration.CreateNewTimestamp != null;

            var metadata = CreateMetadata(configuration, document, id, configuration.CreateNewTimestamp?.Invoke(currentTimestamp));
            var parameters = new List<DbQueryParameter>
            {
                DbQueryParameter.Create("Id", id),
                new DbQueryParameter("NewTimestamp", metadata.Timestamp, typeof(string)),
                DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime),
                DbQueryParameter.Create("DocumentType", configuration.DocumentType)
            };
            if (hasTimestamp)
                parameters.Add(new DbQueryParameter("Timestamp", currentTimestamp, typeof(string)));

            if (await transaction.ExecuteNonQueryAsync(_provider.UpdateTimestampSql(hasTimestamp), parameters.ToArray(), cancellationToken).ConfigureAwait(false) != 1)
                throw new DBConcurrencyException($"Document '{configuration.DocumentType}/{id}' was changed or deleted.");

            return ApplyMetadata(configuration, document, metadata);
        }

        /// <summary>
        /// Returns how many documents were deleted.
        /// </summary>
        public Task<int> DeleteAsync<T>(IDatabaseTransaction transaction, DocumentQuery query, CancellationToken cancellationToken)
        {
            return transaction.ExecuteNonQueryAsync(_provider.DeleteDocumentSql(query), CreateQueryParameters(GetConfiguration<T>().DocumentType, query), cancellationToken);
        }

        private DocumentConfiguration<T> GetConfiguration<T>()
        {
            if (!_configurations.TryGetValue(typeof(T), out var configuration))
                throw new InvalidOperationException($"Document type '{typeof(T)}' is not configured.");
            return (DocumentConfiguration<T>)configuration;
        }

        private static async Task<List<object[]>> QueryAsync(IDatabaseQueryable queryable, string sql, string documentType, DocumentQuery query, CancellationToken cancellationToken)
        {
            var rows = new List<object[]>();
            await queryable.EnumerateValuesAsync(sql, CreateQueryParameters(documentType, query), ReadBatchSize,
                                                 (batch, ct) =>
                                                 {
                                                     rows.AddRange(batch);
                                                     return Task.CompletedTask;
                                                 },
                                                 cancellationToken).ConfigureAwait(false);
            return rows;
        }

        /// <summary>
        /// Parameter names follow the provider's where clause: @DocumentType, @Id1.., @Key1..,
        /// @IndexValue1.., @Owner1.., @Timestamp.
        /// </summary>
        private static DbQueryParameter[] CreateQueryParameters(string documentType, DocumentQuery query)
        {
            IEnumerable<DbQueryParameter> Numbered(string name, string[] values) =>
                values?.Select((v, i) => new DbQueryParameter($"{name}{i + 1}", v, typeof(string))) ?? Enumerable.Empty<DbQueryParameter>();

            var parameters = new List<DbQueryParameter> { DbQueryParameter.Create("DocumentType", documentType) };
            parameters.AddRange(Numbered("Id", query.Ids));
            parameters.AddRange(Numbered("Key", query.Keys));
            parameters.AddRange(Numbered("IndexValue", query.Indexes));
            parameters.AddRange(Numbered("Owner", query.Owners));
            if (query.Timestamp != null)
                parameters.Add(DbQueryParameter.Create("Timestamp", query.Timestamp));
            return parameters.ToArray();
        }

        private static DocumentMetadata CreateMetadata(object[] row)
        {
            return new DocumentMetadata(row[0]?.ToString(), row[1] as string, row[2] as string, row[3] as string, ToUtcDateTime(row[4]), row[5] as string);
        }

        private static DocumentMetadata CreateMetadata<T>(DocumentConfiguration<T> configuration, T document, string id, string timestamp)
        {
            return new DocumentMetadata(
                id,
                GetString(configuration.Key, configuration.GetKey, document),
                GetString(configuration.Index, configuration.GetIndex, document),
                GetString(configuration.Owner, configuration.GetOwner, document),
                DateTime.UtcNow,
                timestamp);
        }

        private static DateTime ToUtcDateTime(object value)
        {
            if (value is DateTime dateTime)
                return DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
            return value == null || value is DBNull ? default(DateTime) : DateTime.SpecifyKind(DateTime.Parse(value.ToString(), System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }

        private static string GetString<T>(PropertyInfo property, Func<T, string> get, T document)
        {
            return property != null ? property.GetValue(document)?.ToString() : get?.Invoke(document);
        }

        private static string GetId<T>(DocumentConfiguration<T> configuration, T document)
        {
            var id = GetString(configuration.Id, configuration.GetId, document);
            return id == "0" && configuration.Id?.PropertyType == typeof(int) ? null : id;
        }

        private static string GetRequiredId<T>(DocumentConfiguration<T> configuration, T document)
        {
            var id = GetId(configuration, document) ?? (configuration.IsSingleInstanceDocument ? configuration.DocumentType : null);
            if (id == null)
                throw new InvalidOperationException($"Document of type '{configuration.DocumentType}' has no id.");
            return id;
        }

        private static string GetTimestamp<T>(DocumentConfiguration<T> configuration, T document)
        {
            return GetString(configuration.Timestamp, configuration.GetTimestamp, document);
        }

        private string GetContent<T>(DocumentConfiguration<T> configuration, T document)
        {
            return configuration.Content != null
                ? (string)configuration.Content.GetValue(document)
                : JsonConvert.SerializeObject(document, _jsonSettings);
        }

        private T CreateDocument<T>(DocumentConfiguration<T> configuration, string content, DocumentMetadata metadata)
        {
            T document;
            if (configuration.Content != null)
            {
                document = Activator.CreateInstance<T>();
                configuration.Content.SetValue(document, content);
            }
            else
                document = JsonConvert.DeserializeObject<T>(content, _jsonSettings);

            return ApplyMetadata(configuration, document, metadata);
        }

        /// <summary>
        /// Writes the metadata back into the properties it is kept in, then lets the configured
        /// callback set what it needs.
        /// </summary>
        private static T ApplyMetadata<T>(DocumentConfiguration<T> configuration, T document, DocumentMetadata metadata)
        {
            SetValue(configuration.Id, document, metadata.Id);
            SetValue(configuration.Key, document, metadata.Key);
            SetValue(configuration.Index, document, metadata.Index);
            SetValue(configuration.Owner, document, metadata.Owner);
            SetValue(configuration.Timestamp, document, metadata.Timestamp);
            if (configuration.UpdatedUtcTime != null && configuration.UpdatedUtcTime.CanWrite)
                configuration.UpdatedUtcTime.SetValue(document, metadata.UpdatedUtcTime);

            return configuration.UpdateDocumentMetadata != null ? configuration.UpdateDocumentMetadata(document, metadata) : document;
        }

        private static void SetValue(PropertyInfo property, object document, string value)
        {
            if (property == null || !property.CanWrite)
                return;
            if (property.PropertyType == typeof(int))
                property.SetValue(document, value == null ? 0 : Convert.ToInt32(value));
            else
                property.SetValue(document, value);
        }
    }
}
