/*
 * Splits a change log's stored content at a given sequence, and checks or reads timeline data
 * within a caller-supplied transaction or queryable. SplitContentAsync reads change rows up to the
 * content holding the target sequence and builds new content from changes past that sequence. It
 * then hands the new rows and the affected rows to
 * UpdateChangeRowsAndDeleteUnreferencedContentAsync in a single call at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public partial class SqlTimelineDatabase : ITimelineDatabase
    {
        public async Task SplitContentAsync(IDatabaseTransaction transaction, string changeLogKey, ContentSequenceCalculator contentSequenceCalculator, int toSequence, ChangeLogContentCache changeLogContentCache, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Reads rows from content index 0 up to the index of the content holding toSequence,
            // so rows beyond that content are never visited.
            var changeRows = GetChangeRows(transaction, changeLogKey, contentSequenceCalculator, 0, contentSequenceCalculator.GetContentIndexBySequence(toSequence), cancellationToken);

            var changeRowsToUpdate = new List<ChangeRow>();

            var unsplittedChangeRows = new List<ChangeRow>();

            foreach (var changeRow in changeRows)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A row whose last sequence is past toSequence may straddle the split point and
                // needs its changes inspected.
                if (changeRow.LastSequence > toSequence)
                {
                    var changes = GetChanges(transaction, changeLogKey, changeRow.ContentId, changeLogContentCache, cancellationToken).ToArray();

                    // SkipWhile drops only the leading run of changes at or below toSequence; a
                    // later change at or below it would be kept. For example, with toSequence 10
                    // and changes 8, 9, 11, 12, the survivors are 11 and 12.
                    var newChanges = changes.SkipWhile(c => c.ChangeId.Sequence <= toSequence).ToArray();

                    // When nothing was skipped, the row is added to neither list and is left as it
                    // is.
                    if (changes.Length != newChanges.Length)
                    {
                        unsplittedChangeRows.Add(changeRow);

                        if (newChanges.Any())
                        {
                            var newContentId = await CreateContentAsync(transaction, changeLogKey, new[] { newChanges }, cancellationToken).ConfigureAwait(false);

                            // The new row keeps the old LastSequence, so with the example above it
                            // becomes (12, newContentId).
                            var newChangeRow = new ChangeRow(changeRow.LastSequence, newContentId);

                            changeRowsToUpdate.Add(newChangeRow);
                        }
                    }
                }
                else
                {
                    unsplittedChangeRows.Add(changeRow);
                }

                // Stops after the first row that reaches toSequence, since it is the row
                // containing the split point.
                if (changeRow.LastSequence >= toSequence)
                    break;
            }

            await UpdateChangeRowsAndDeleteUnreferencedContentAsync(transaction, changeLogKey, changeRowsToUpdate.ToArray(), unsplittedChangeRows.ToArray(), changeLogContentCache, cancellationToken).ConfigureAwait(false);
        }

        private async Task UpdateChangeRows(IDatabaseTransaction transaction, string changeLogKey, ChangeRow[] changes, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var sql = _timelineDatabaseProvider.CreateChangeSql(changeLogKey);

            // Runs one statement per row inside the transaction; cancellation is checked after
            // each, so rows already written stay in the transaction.
            foreach (var change in changes)
            {
                await transaction.ExecuteNonQueryAsync(sql, new[] { DbQueryParameter.Create("LastSequence", change.LastSequence), DbQueryParameter.Create("ContentId", change.ContentId) }, cancellationToken).ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Only verifies that the change log has no change rows and no content rows, throwing
        /// InvalidOperationException if either exists.
        /// </summary>
        public async Task RemoveChangeLogDataAsync(IDatabaseQueryable queryable, string changeLogKey, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null scalar counts as false, so only an explicit true result throws.
            var changeRowsExist = (await queryable.ExecuteScalarAsync(_timelineDatabaseProvider.ChangeRowsExistSql(changeLogKey), cancellationToken).ConfigureAwait(false)).AsNullableBoolean() ?? false;
            if (changeRowsExist)
                throw new InvalidOperationException(string.Format("Change rows exist for change log '{0}'.", changeLogKey));

            var contentRowsExist = (await queryable.ExecuteScalarAsync(_timelineDatabaseProvider.ContentRowsExistSql(changeLogKey), cancellationToken).ConfigureAwait(false)).AsNullableBoolean() ?? false;
            if (contentRowsExist)
                throw new InvalidOperationException(string.Format("Content rows exist for change log '{0}'.", changeLogKey));
        }

        public async Task<Shared.Storage.Timelines.Timeline> GetTimelineAsync(IDatabaseQueryable queryable, string timelineKey, CancellationToken cancellationToken)
        {
            if (timelineKey == null) throw new System.ArgumentNullException("timelineKey");
            var timelines = await GetTimelinesAsync(queryable, Shared.Storage.DocumentDb.DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false);
            // Returns null when no timeline matches, and throws if more than one does.
            return timelines.SingleOrDefault();
        }
    }
}
