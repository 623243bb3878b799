/*
 * Writes migrated data into the target store. The constructor registers how three document types
 * map to document metadata, and the methods then read and update change logs, create environment
 * and view timeline documents, and write content rows, change rows and named sequence values.
 * Every method runs inside a transaction the caller passes in, so the caller decides when writes
 * are committed and in what order. The registrations must exist before any document call, since
 * they tell the document database where each type keeps its id, key and timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Encryption;
using Oblatix.CyveTor.Shared.Profiling;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Plugins;
using CyveTor.Storage;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines;
using Shared.Storage.Databases.Sql.Timelines.Dto;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    public class TargetCoreDatabase
    {
        private readonly SqlDocumentDatabase documentDatabase;
        private readonly ISqlTimelineDatabaseProvider timelineDatabaseProvider;


        public TargetCoreDatabase(SqlDocumentDatabase documentDatabase, ISqlTimelineDatabaseProvider timelineDatabaseProvider)
        {
            this.documentDatabase = documentDatabase;
            this.timelineDatabaseProvider = timelineDatabaseProvider;

            // Every EnvironmentInfo document gets the same computed key, Tables.Environment. Each
            // new timestamp is made by parsing the previous one as a RandomSequence and taking its
            // Next value. The timestamp is left out of the serialized body and copied back from
            // metadata after a write.
            documentDatabase.Configure<EnvironmentInfo>(
                DocumentConfiguration.Create<EnvironmentInfo>()
                    .SetId(x => x.EnvironmentId, false)
                    .SetComputedKey(x => Tables.Environment)
                    .SetComputedTimestamp(x => x.Timestamp, x => RandomSequence.Parse(x).Next().Format())
                    .DoNotSerialize(x => x.Timestamp)
                    .SetUpdateDocumentMetadata((environment, meta) =>
                    {
                        environment.EnvironmentId = meta.Id;
                        environment.Timestamp = meta.Timestamp;
                        return environment;
                    })
                    .DisableSequence()
                    .SetDocumentType(Tables.Environment));

            // A ViewTimeline keeps its own TimelineId as the document id and TimelineKey as the
            // key. The update hook copies the id, key, timestamp and UpdatedUtcTime back from
            // metadata after each write.
            documentDatabase.Configure<ViewTimeline>(
                DocumentConfiguration.Create<ViewTimeline>()
                    .SetDocumentType("ViewTimeline")
                    .SetId(x => x.TimelineId, false)
                    .DisableSequence()
                    .SetKey(x => x.TimelineKey, false)
                    .SetComputedTimestamp(x => x.Timestamp, x => RandomSequence.Parse(x).Next().Format())
                    .DoNotSerialize(x => x.Timestamp)
                    .SetUpdatedUtcTime(x => x.UpdatedUtcTime, false)
                    .SetUpdateDocumentMetadata((timeline, meta) =>
                    {
                        // The metadata id comes back as a string and is converted to the integer
                        // TimelineId, so "42" becomes 42. A non-numeric id would make
                        // Convert.ToInt32 throw a FormatException.
                        var id = Convert.ToInt32(meta.Id);
                        timeline.TimelineId = id;
                        timeline.TimelineKey = meta.Key;
                        timeline.Timestamp = meta.Timestamp;
                        timeline.UpdatedUtcTime = meta.UpdatedUtcTime;
                        return timeline;
                    }));

            // For ChangeLogDto the id is the change log key itself. Its timestamp rule differs
            // from the other two types: when there is no previous timestamp (null), a new
            // RandomSequence is created instead of parsing one.
            documentDatabase.Configure<ChangeLogDto>(
                DocumentConfiguration.Create<ChangeLogDto>()
                    .SetDocumentType("ChangeLog")
                    .SetId(x => x.ChangeLogKey, false)
                    .DisableSequence()
                    .DoNotSerialize(x => x.Timestamp)
                    .SetComputedTimestamp(x => x.Timestamp, x => (x == null
                        ? RandomSequence.CreateNew()
                        : RandomSequence.Parse(x).Next()).Format())
                    .SetUpdateDocumentMetadata((dto, meta) =>
                    {
                        dto.ChangeLogKey = meta.Id;
                        dto.Timestamp = meta.Timestamp;
                        return dto;
                    })
            );
        }


        public async Task<SqlChangeLog> GetChangeLogAsync(IDatabaseTransaction transaction, string changeLogKey, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.GetChangeLogAsync"))
            {
                // SingleOrDefault gives null when no document has this key and throws when more
                // than one does. The result is handed to CreateChangeLog without a null check
                // here.
                var changeLogDto = (await documentDatabase
                    .GetAsync<ChangeLogDto>(transaction, DocumentQuery.All.WithIds(changeLogKey), cancellationToken)
                    .ConfigureAwait(false)).SingleOrDefault();

                return changeLogDto.CreateChangeLog();
            }
        }


        public async Task<SqlChangeLog> UpdateChangeLogAsync(IDatabaseTransaction transaction, SqlChangeLog changeLog, CancellationToken cancellationToken)
        {
            using (Profiler.Task("SqlTimelineDatabase.UpdateChangeLogAsync"))
            {
                // Converts the change log to a DTO, writes it, and converts the returned DTO back.
                // The caller therefore receives the key and new timestamp set by the update
                // metadata hook.
                var changeLogDto = await documentDatabase.UpdateAsync(transaction, ChangeLogDto.CreateFrom(changeLog), cancellationToken).ConfigureAwait(false);
                return changeLogDto.CreateChangeLog();
            }
        }


        public Task CreateEnvironmentDocumentAsync(IDatabaseTransaction transaction, string environmentId, CancellationToken cancellationToken)
        {
            // The profiler scope is disposed as soon as the task is returned, not when it
            // completes, so it measures only the start of the write. The same holds for the other
            // non-async methods below.
            using (Profiler.Task("CreateEnvironmentDocumentAsync"))
                return documentDatabase.CreateAsync(transaction, new EnvironmentInfo { EnvironmentId = environmentId }, cancellationToken);
        }


        public Task<ViewTimeline> CreateViewTimelineAsync(IDatabaseTransaction transaction, SourceTimeline sourceTimeline, string timelineKey, MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            string viewTimelineKey;
            string schema;
            string sourceAddress;
            Dictionary<string, object> properties;

            // The plugin helper computes the target key, source address, schema and properties
            // from the source timeline. It reports through its return value whether the timeline
            // can be migrated at all.
            var success = TimelinePluginsHelper.MigrateTargetValues(
                sourceTimeline, timelineKey, migrationInfo,
                out viewTimelineKey, out sourceAddress, out schema, out properties);

            // An unmigratable timeline produces a completed task holding null rather than an
            // exception, so callers must check the result for null.
            if (!success)
                return Task.FromResult<ViewTimeline>(null);

            using (Profiler.Task("CreateViewTimelineAsync"))
            {
                // TimelineId is carried over from the source timeline, which keeps the numeric id
                // stable across migration. An empty display name is stored as null instead of an
                // empty string.
                var timeline = new ViewTimeline
                {
                    TimelineId = sourceTimeline.TimelineId,
                    TimelineKey = viewTimelineKey,
                    SchemaName = schema,
                    BaseSchemaName = sourceTimeline.GenericTypeName,
                    DisplayName = string.IsNullOrEmpty(sourceTimeline.DisplayName) ? null : sourceTimeline.DisplayName,
                    DisplayOrder = sourceTimeline.DisplayOrder,
                    SourceType = sourceTimeline.SourceTypeName,
                    SourceAddress = sourceAddress,
                    UpdateInterval = sourceTimeline.UpdateInterval,
                    Properties = properties,
                };

                return documentDatabase.CreateAsync(transaction, timeline, cancellationToken);

            }
        }

        public Task CreateContentRowAsync(IDatabaseTransaction transaction, string changeLogKey, int contentId, byte[] content, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateContentRowAsync"))
            {
                // Each change log has its own content table, which the provider resolves from the
                // change log key.
                var table = timelineDatabaseProvider.ContentTable(changeLogKey);

                // The row pairs the content id with the raw bytes; this id is the one a change row
                // refers to.
                var row = DbRow.Create(contentId, content);
                return transaction.InsertRowsAsync(table, new[] { row }, cancellationToken);
            }
        }


        public Task CreateChangeRowAsync(IDatabaseTransaction transaction, string changeLogkey, int lastSequence, int contentId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("CreateChangeRowAsync"))
            {
                // The change table name is derived from the change log key and placed into the SQL
                // text. The sequence and content id values go in as parameters.
                var changeTableName = SqlChangeLogTableNameGenerator.GetChangeLogChangeTableName(changeLogkey);

                // Column ContentId holds the content id that the change row points to, so the content row
                // is expected to exist under that id.
                var command = string.Format("INSERT INTO {0} (LastSequence, ContentId) VALUES (@seq, @immutableId)", changeTableName);
                return transaction.ExecuteNonQueryAsync(command,
                    new[] { DbQueryParameter.Create("seq", lastSequence),
                    DbQueryParameter.Create("immutableId", contentId) },
                    cancellationToken);
            }
        }


        /// <summary>
        /// Works as an upsert of one named counter. The UPDATE runs first, and only if it affects
        /// zero rows is a new row inserted. For example, setting "X" to 5 when no "X" row exists
        /// updates 0 rows and then inserts (X, 5), while a second call with 7 updates that row in
        /// place.
        /// </summary>
        public async Task SetSequenceAsync(IDatabaseTransaction transaction, string name, int value, CancellationToken cancellationToken)
        {
            if (await transaction.ExecuteNonQueryAsync("UPDATE Sequence SET Value = @value WHERE Name = @name",
                new[] { DbQueryParameter.Create("name", name),
                DbQueryParameter.Create("value", value) },
                cancellationToken
                ).ConfigureAwait(false) == 0)
            {
                await transaction.ExecuteNonQueryAsync("INSERT INTO Sequence (Name, Value) VALUES (@name, @value)",
                    new[] { DbQueryParameter.Create("name", name),
                    DbQueryParameter.Create("value", value) },
                    cancellationToken
                    ).ConfigureAwait(false);
            }
        }
    }
}
