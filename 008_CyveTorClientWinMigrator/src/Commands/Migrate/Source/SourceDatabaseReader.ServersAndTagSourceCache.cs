/*
 * Reads migration source data from the source database: tag-source cache documents, servers and
 * server documents. Each method is a lazy iterator that opens its own connection and profiler
 * scope, runs one query and yields one object per row; both scopes stay open until the caller
 * finishes or disposes the enumeration. Document rows carry JSON in the first column and an id in
 * the second, which is written onto the deserialized object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Encryption;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.Server;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
    public partial class SourceDatabaseReader
    {
        public IEnumerable<SourceTagSourceInstanceCacheDocument> EnumerateTagSourceInstanceCache(
            CancellationToken cancellationToken)
        {
            // Nothing here runs until the first MoveNext, so the profiled task spans the whole
            // enumeration, including time the caller spends between rows.
            using var _ = Profiler.Task(nameof(EnumerateTagSourceInstanceCache));

            using var connection = OpenConnection(cancellationToken);

            // Cancellation is checked once, before the query; rows already being read are not
            // checked again.
            cancellationToken.ThrowIfCancellationRequested();

            var sql = @"
                select Data, TagSourceInstanceId
                from TagSourceInstanceCachedDocuments2
            ";

            foreach (var values in connection.EnumerateValues(sql)) {
                var entity = JsonConvert.DeserializeObject<SourceTagSourceInstanceCacheDocument>(values[0].ToString(),
                    JsonSettings.Default);

                // Set after deserialization, so the column value replaces any id the JSON carried.
                entity.TagSourceInstanceId = values[1].AsInt32();
                yield return entity;
            }
        }

        public IEnumerable<SourceServer> EnumerateServers(CancellationToken cancellationToken) {
            using var _ = Profiler.Task(nameof(EnumerateServers));

            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            var sql = "select ServerId, Url, Username, Password, SyncTagsFromServer, ApproveServerTags from Servers where AccountType = 0";
            foreach (var values in connection.EnumerateValues(sql)) {
                // The last column is cast to the enum without a range check, so numbers with no
                // named member pass through as unnamed values.
                yield return new SourceServer {
                    ServerId = values[0].AsInt32(),
                    Url = values[1].AsString(),
                    Username = values[2].AsString(),
                    Password = values[3].AsString(),
                    SyncTagsFromServer = values[4].AsBoolean(),
                    ApproveServerTagsType = (ApproveServerTagsType) values[5].AsInt32(),
                };
            }
        }

        public IEnumerable<SourceServerDocument> EnumerateServerDocuments(CancellationToken cancellationToken) {
            using var _ = Profiler.Task(nameof(EnumerateServerDocuments));

            using var connection = OpenConnection(cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            // The query must return the JSON in the first column and the server id in the second.
            var sql = StringResources.ReadString(12696);

            foreach (var values in connection.EnumerateValues(sql)) {
                var entity = JsonConvert.DeserializeObject<SourceServerDocument>(values[0].ToString(),
                    JsonSettings.Default);

                entity.ServerId = values[1].AsInt32();
                yield return entity;
            }
        }
    }
}
