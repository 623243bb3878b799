/*
 * Stores one category report, identified by its public name, through a SQL document database and
 * provider-built SQL. The report header is one JSON document, while its categories and category
 * groups are rows written and read through queries that the provider supplies. Updates and deletes
 * run inside one transaction, and the document timestamp is compared against category and group
 * timestamps when deleting. Category and group rows carry a marker entry whose JSON text lists
 * renames or reassignments, which are applied only when the update is small enough to count as
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Storage;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Reporting.CategoryReporting.Sql
{
    public class SqlCategoryReportDatabase : ICategoryReportDatabase
    {
        /// <summary>
        /// Public form of the constructor's report name; it serves both as the document Id and as
        /// the ReportName parameter of every query, so all reads and writes here are scoped to it.
        /// </summary>
        private readonly string _publicReportName;
        /// <summary>
        /// Supplies the SQL text for each query and performs the bulk row inserts; the queries here
        /// only bind parameters to it.
        /// </summary>
        private readonly ISqlCategoryReportDatabaseProvider _databaseProvider;
        private readonly SqlDocumentDatabase _documentDatabase;
        /// <summary>
        /// Opens the plain connections used by the read methods and the transactions used by the
        /// write methods.
        /// </summary>
        private readonly ISqlDatabase _database;

        public SqlCategoryReportDatabase(
            string reportName,
            ISqlDatabase database,
            ISqlCategoryReportDatabaseProvider categoryReportDatabaseProvider,
            SqlDocumentDatabase documentDatabase)
        {
            // Normalized once here so that every later query and document lookup uses the same
            // name.
            _publicReportName = ReportNames.GetPublicName(reportName);
            _databaseProvider = categoryReportDatabaseProvider;
            _documentDatabase = documentDatabase;
            _database = database;

            // The configuration is registered on the shared document database for
            // CategoryReportDto when each instance is constructed, before any call that reads or
            // writes the document.
            _documentDatabase.Configure<CategoryReportDto>(DocumentConfiguration
                .Create<CategoryReportDto>()
                // Set the name of the holder for the documents.
                .SetDocumentType("CategoryReport")
                // We create our own Ids.
                .SetId(r => r.ReportName, false)
                // We don't need sequence as we only have one report per reportName.
                .DisableSequence()
                // We need slightly modified timestamp for optimistic locking.
                .SetComputedTimestamp(
                    t => t.Timestamp,
                    t => RandomSequence.Parse(t).Next().Format())
                // We don't want to serialize Timestamp in the JSON we store.
                .DoNotSerialize(t => t.Timestamp)
                // We need to transform the document back to DTO after the update was completed.
                .SetUpdateDocumentMetadata((r, dm) =>
                {
                    // Copies the stored Id and computed timestamp back, so callers see the values
                    // actually saved rather than the ones they sent.
                    r.ReportName = dm.Id;
                    r.Timestamp = dm.Timestamp;
                    return r;
                }));
        }

        /// <summary>
        /// Returns the smallest timestamp among documents with this report name, or
        /// default(RandomSequence) when no document exists yet; callers can treat that default as
        /// "no report".
        /// </summary>
        public async Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false))
            {
                var categories = await _documentDatabase
                    .FindAsync<CategoryReportDto>(connection, r => r.ReportName == _publicReportName, cancellationToken)
                    .ConfigureAwait(false);

                // Min over parsed sequences still works if more than one document matches,
                // although the Id setup keys the document by report name.
                var timestamp = categories.Any()
                    ? categories.Min(r => RandomSequence.Parse(r.Timestamp))
                    : default(RandomSequence);

                return timestamp;
            }
        }

        /// <summary>
        /// Runs the whole update in one transaction and commits only after the private overload
        /// returns without throwing, so a failed count check in the update helpers discards every
        /// write.
        /// </summary>
        public async Task<RandomSequence> UpdateReportAsync(
            CategoryReportUpdate update, 
            CancellationToken cancellationToken)
        {
            using (var transaction = await _database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var report = await UpdateReportAsync(transaction, update, cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                // The timestamp comes from the returned document, which on the update path has
                // been refreshed by the metadata callback.
                return RandomSequence.Parse(report.Timestamp);
            }
        }

        /// <summary>
        /// Deletes categories and then groups for this report, bounded by the given timestamp
        /// through the MaxTimestamp parameter; the exact comparison lives in the provider's query
        /// text.
        /// </summary>
        public async Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var affectedRows = await transaction
                    .ExecuteNonQueryAsync(
                        new DbQuery(_databaseProvider.DeleteReportCategoriesQuery)
                            .With("ReportName", _publicReportName)
                            .With("MaxTimestamp", timestamp.Format()), cancellationToken)
                    .ConfigureAwait(false);

                // Zero deleted category rows means the report did not match the name and
                // timestamp bound. Returning without commit leaves the groups untouched too.
                if (affectedRows == 0)
                {
                    // Transaction will be rolled back when disposed.
                    return;
                }

                // Groups are deleted only after the category delete affected at least one row, and
                // both deletes commit together.
                await transaction
                    .ExecuteNonQueryAsync(
                        new DbQuery(_databaseProvider.DeleteReportGroupsQuery)
                            .With("ReportName", _publicReportName)
                            .With("MaxTimestamp", timestamp.Format()), cancellationToken)
                    .ConfigureAwait(false);

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Column positions 0 to 4 must match the order selected by the provider's query, because
        /// values are read by index rather than by name.
        /// </summary>
        public async Task<ReportCategory[]> GetCategoriesAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var categories = await connection
                        .ExecuteQueryAsync(
                            new DbQuery(_databaseProvider.GetReportCategoriesQuery)
                                .With("ReportName", _publicReportName),
                            r => new ReportCategory
                            {
                                CategoryId = r[0].AsInt32(),
                                Name = r[1].AsString(),
                                UpdatedUtcTime = r[2].AsUtcDateTime(),
                                Timestamp = RandomSequence.Parse(r[3].AsString()),
                                Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[4].AsString())
                            }, cancellationToken)
                        .ConfigureAwait(false);

                return categories;
            }
        }

        /// <summary>
        /// Column positions 0 to 8 must match the provider's group query, in the same order that
        /// CreateCategoryGroupsAsync writes them.
        /// </summary>
        public async Task<ReportCategoryGroup[]> GetCategoryGroupsAsync(CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var categoryGroups = await connection
                        .ExecuteQueryAsync(
                            new DbQuery(_databaseProvider.GetReportGroupsQuery)
                                .With("ReportName", _publicReportName),
                            r => new ReportCategoryGroup
                            {
                                CategoryGroupId = r[0].AsString(),
                                ReportGroupType = r[1].AsByte(),
                                KeyHash = r[2].AsString(),
                                SchemaName = r[3].AsString(),
                                Key = r[4].AsString(),
                                CategoryId = r[5].AsInt32(),
                                UpdatedUtcTime = r[6].AsUtcDateTime(),
                                Timestamp = RandomSequence.Parse(r[7].AsString()),
                                Other = JsonConvert.DeserializeObject<Dictionary<string, string>>(r[8].AsString())
                            }, cancellationToken)
                        .ConfigureAwait(false);

                return categoryGroups;
            }
        }

        /// <summary>
        /// Either creates the report document with the update's data or, when it exists, optionally
        /// deletes old categories, inserts the new rows and refreshes the document; the caller owns
        /// the transaction and its commit.
        /// </summary>
        private async Task<CategoryReportDto> UpdateReportAsync(
            IDatabaseTransaction transaction,
            CategoryReportUpdate update, 
            CancellationToken cancellationToken)
        {
            var reports = await _documentDatabase
                .FindAsync<CategoryReportDto>(
                    transaction.Connection,
                    r => r.ReportName == _publicReportName,
                    cancellationToken)
                .ConfigureAwait(false);

            // For categories there is always just one document so we use FirstOrDefault
            var report = reports.FirstOrDefault();

            // No document yet: the categories and groups travel inside the new document, and no
            // category or group rows are inserted on this path.
            if (report == null)
            {
                report = new CategoryReportDto
                {
                    ReportName = _publicReportName,
                    IsCreationFinished = false,
                    Timestamp = update.Since.Format(),
                    Categories = update.Categories,
                    CategoryGroups = update.CategoryGroups,
                    Other = null
                };

                // Names starting with "$", except "$timelineImportHourly", get Since and Until set
                // to the minimum timeline time. A name ending in "Local" keeps that value as is;
                // any other such name gets it converted with ToUtcTime.
                if (_publicReportName.StartsWith("$")
                    && _publicReportName != "$timelineImportHourly")
                {
                    var timelineFilterStart = _publicReportName.EndsWith("Local")
                        ? Timestamps.MinTimelineTime
                        : Timestamps.MinTimelineTime.ToUtcTime();

                    report.Since = timelineFilterStart;
                    report.Until = timelineFilterStart;
                }

                report = await _documentDatabase
                    .CreateAsync(transaction.Connection, report, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // Without DeleteCategoriesUntil, existing category rows are kept and the new ones
                // are added beside them.
                if (update.DeleteCategoriesUntil.HasValue)
                {
                    var deleteCategoriesUntil = update.DeleteCategoriesUntil.Value;
                    // RandomSequence.Max binds no MaxTimestamp parameter, so the query is bounded
                    // by the report name alone.
                    if (deleteCategoriesUntil == RandomSequence.Max)
                    {
                        await transaction
                            .ExecuteNonQueryAsync(
                                new DbQuery(_databaseProvider.DeleteReportCategoriesQuery)
                                    .With("ReportName", report.ReportName), cancellationToken)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        var affectedRows = await transaction
                            .ExecuteNonQueryAsync(
                                new DbQuery(_databaseProvider.DeleteReportCategoriesQuery)
                                    .With("ReportName", report.ReportName)
                                    .With("MaxTimestamp", deleteCategoriesUntil.Format()), cancellationToken)
                            .ConfigureAwait(false);

                        // No rows at or within the bound means nothing matched, so the transaction
                        // is rolled back and an empty category list is returned instead of writing
                        // anything.
                        if (affectedRows == 0)
                        {
                            await transaction
                                .RollbackAsync(cancellationToken)
                                .ConfigureAwait(false);

                            report.Categories = new ReportCategory[0];

                            return report;
                        }
                    }
                }

                 // Rows are inserted before the document is updated, so the document timestamp is
                 // written only after its rows are in the same transaction.
                 await CreateCategoriesAsync(transaction, update.Categories, cancellationToken).ConfigureAwait(false);

                 await CreateCategoryGroupsAsync(transaction, update.CategoryGroups, cancellationToken).ConfigureAwait(false);

                // With more than 100000 categories, e.g. 150000, the report is marked unfinished
                // and the rename and regroup steps are skipped; with 100000 or fewer it is marked
                // finished and both steps run.
                if (update.Categories.Length > 100000)
                {
                    report.IsCreationFinished = false;
                    report.Timestamp = update.Since.Format();

                    report = await _documentDatabase
                        .UpdateAsync(transaction.Connection, report, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    report.IsCreationFinished = true;
                    report.Timestamp = update.Since.Format();

                    report = await _documentDatabase
                        .UpdateAsync(transaction.Connection, report, cancellationToken)
                        .ConfigureAwait(false);

                    // Renames run after the document update and act only on rows already present,
                    // including those just inserted above.
                    await UpdateCategoriesAsync(transaction, update.Categories, cancellationToken)
                        .ConfigureAwait(false);

                    await UpdateCategoryGroupsAsync(transaction, update.CategoryGroups, cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            return report;
        }

        /// <summary>
        /// Builds one row per category in the column order the provider's insert expects, then
        /// hands them to the provider in a single call.
        /// </summary>
        private async Task CreateCategoriesAsync(
            IDatabaseTransaction transaction, 
            ReportCategory[] categories, 
            CancellationToken cancellationToken)
        {
            var rows = categories
                .Select(t => DbRow.Create(new object[]
                {
                    t.CategoryId,
                    t.Name,
                    DateTime.SpecifyKind(t.UpdatedUtcTime, DateTimeKind.Unspecified),
                    t.Timestamp.Format(),
                    JsonConvert.SerializeObject(t.Other, JsonSettings.Default)
                }))
                .ToArray();

            await _databaseProvider
                .CreateOrInsertReportCategoryRowsAsync(transaction, _publicReportName, rows, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Looks for the marker category whose CategoryId equals CategoryReport.UpdateCategoryId;
        /// its Name holds a JSON object mapping category ids to new names. Without a marker nothing
        /// happens.
        /// </summary>
        private async Task UpdateCategoriesAsync(
            IDatabaseTransaction transaction, 
            ReportCategory[] categories, 
            CancellationToken cancellationToken)
        {
            var categoryUpdate = categories.FirstOrDefault(r => r.CategoryId == CategoryReport.UpdateCategoryId);
            if (categoryUpdate == null)
            {
                return;
            }

            var updatedCategories = JsonConvert.DeserializeObject<Dictionary<int, string>>(categoryUpdate.Name);
            // The query is generated for exactly as many pairs as the dictionary holds, and its
            // parameter names are numbered from zero.
            var query = new DbQuery(_databaseProvider.GetUpdateReportCategoriesQuery(updatedCategories.Count));

            var i = 0;
            // For {"5":"A","7":"B"} this binds CategoryId0=5, Name0="A", CategoryId1=7, Name1="B",
            // in dictionary enumeration order.
            foreach (var kvp in updatedCategories)
            {
                query.With("CategoryId" + i, kvp.Key).With("Name" + i, kvp.Value);
                i++;
            }

            var affected = await transaction.ExecuteNonQueryAsync(query, cancellationToken).ConfigureAwait(false);
            // Each listed category must match exactly one row; any other count throws, which
            // leaves the public method before its commit.
            if (affected != updatedCategories.Count)
            {
                throw new Exception("Error saving data");
            }
        }

        /// <summary>
        /// Deletes the given category ids for this report in batches; 2500 ids run as three queries
        /// of 999, 999 and 502 parameters.
        /// </summary>
        private async Task DeleteCategoriesAsync(
            IDatabaseTransaction transaction,
            int[] categories,
            CancellationToken cancellationToken)
        {
            foreach (var l in categories.Batch(999)) // SQLite does not support more.
            {
                // Parameter names restart at CategoryId0 in each batch, because each batch builds
                // its own query from those names.
                var parameters = l.Select((id, i) => DbQueryParameter.Create("CategoryId" + i, id)).ToArray();

                var query = new DbQuery(_databaseProvider
                    .GetDeleteReportCategoriesQuery(parameters.Select(p => p.Name)));

                query.With("ReportName", _publicReportName);

                foreach (var p in parameters)
                {
                    query.With(p);
                }

                await transaction.ExecuteNonQueryAsync(query, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Same pattern as CreateCategoriesAsync: nine values per group, in the column order the
        /// provider's group insert and GetCategoryGroupsAsync's reader both rely on.
        /// </summary>
        private async Task CreateCategoryGroupsAsync(
            IDatabaseTransaction transaction,
            ReportCategoryGroup[] categoryGroups,
            CancellationToken cancellationToken)
        {
            var rows = categoryGroups
                .Select(t => DbRow.Create(new object[]
                {
                    t.CategoryGroupId,
                    t.ReportGroupType,
                    t.KeyHash,
                    t.SchemaName,
                    t.Key,
                    t.CategoryId,
                    DateTime.SpecifyKind(t.UpdatedUtcTime, DateTimeKind.Unspecified),
                    t.Timestamp.Format(),
                    JsonConvert.SerializeObject(t.Other, JsonSettings.Default)
                }))
                .ToArray();

            await _databaseProvider
                .CreateOrInsertReportGroupRowsAsync(transaction, _publicReportName, rows, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The marker group is the one whose Key equals CategoryReport.UpdateCategoryGroupKey; its
        /// SchemaName holds a JSON object mapping group ids to category ids.
        /// </summary>
        private async Task UpdateCategoryGroupsAsync(
            IDatabaseTransaction transaction,
            ReportCategoryGroup[] categoryGroups,
            CancellationToken cancellationToken)
        {
            var groupUpdate = categoryGroups.FirstOrDefault(r => r.Key == CategoryReport.UpdateCategoryGroupKey);
            if (groupUpdate == null)
            {
                return;
            }

            var updatedCategories = JsonConvert
                .DeserializeObject<Dictionary<string, int>>(groupUpdate.SchemaName);

            var query = new DbQuery(_databaseProvider.GetUpdateReportGroupsQuery(updatedCategories.Count));

            var i = 0;
            foreach (var kvp in updatedCategories)
            {
                // For {"g1":3} this binds GroupId0="g1" and CategoryId0=3; each pair moves that
                // group to the given category.
                query.With("GroupId" + i, kvp.Key).With("CategoryId" + i, kvp.Value);
                i++;
            }

            var affected = await transaction.ExecuteNonQueryAsync(query, cancellationToken).ConfigureAwait(false);
            // A count that differs from the number of pairs throws, so the whole update
            // transaction is left uncommitted.
            if (affected != updatedCategories.Count)
            {
                throw new Exception("Error saving data");
            }
        }

        /// <summary>
        /// Mirrors DeleteCategoriesAsync for string group ids, binding CategoryGroupId0 upwards in
        /// each batch of at most 999 plus the report name.
        /// </summary>
        private async Task DeleteCategoryGroupsAsync(
            IDatabaseTransaction transaction,
            string[] categoryGroups,
            CancellationToken cancellationToken)
        {
            foreach (var l in categoryGroups.Batch(999)) // SQLite does not support more.
            {
                var parameters = l.Select((id, i) => DbQueryParameter.Create("CategoryGroupId" + i, id)).ToArray();

                var query = new DbQuery(_databaseProvider
                    .GetDeleteReportGroupsQuery(parameters.Select(p => p.Name)));

                query.With("ReportName", _publicReportName);

                foreach (var p in parameters)
                {
                    query.With(p);
                }

                await transaction.ExecuteNonQueryAsync(query, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
