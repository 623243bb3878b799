/*
 * Applies a report's group-list time deltas inside a transaction and looks up report ids by
 * timeline publish key. The single-key lookup calls the array lookup, which takes the ids from the
 * keys of the dictionary that GetTimelinePublishKeysByReportIdsAsync returns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        public async Task UpdateGroupTimesAsync(
            IDatabaseTransaction transaction,
            int reportId,
            ActivityReportUpdate update,
            CancellationToken cancellationToken)
        {
            // Passes the update's deltas to the shared overload, with a resolver that maps group
            // keys to common group-list ids in the same transaction.
            await UpdateGroupTimesAsync(
                transaction,
                reportId,
                update.GroupListTimeDeltas,
                keys => GetCommonGroupListIds(transaction, keys, cancellationToken),
                cancellationToken).ConfigureAwait(false);
        }

        public async Task<int[]> GetReportIdsAsync(IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            return (await GetTimelinePublishKeysByReportIdsAsync(connection, timelinePublishKeys, cancellationToken).ConfigureAwait(false)).Keys.ToArray();
        }

        public async Task<int?> GetReportIdAsync(IDatabaseConnection connection, string timelinePublishKey, CancellationToken cancellationToken)
        {
            var ids = await GetReportIdsAsync(connection, new []{timelinePublishKey}, cancellationToken).ConfigureAwait(false);
            // Returns null when no id matches; Single throws if more than one id comes back for
            // the one key.
            return ids.Any() ? ids.Single() : (int?)null;
        }
    }
}
