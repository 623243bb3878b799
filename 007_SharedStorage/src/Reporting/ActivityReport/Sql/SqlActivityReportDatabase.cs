using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Json;
using Shared.Storage.Databases;
using Shared.Storage.Extensions;
using Shared.Storage.Historian.Sql;
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        #region Constants

        /// <summary>
        /// Every lookup below is scoped to this report name, so ids from other report kinds never
        /// match.
        /// </summary>
        private static readonly string ReportName = ReportNames.Get<ActivityReportGenerator>();

        #endregion


        #region Internal

        /// <summary>
        /// Lazy iterator: the batches are only read while the caller enumerates, so the connection
        /// must stay open until enumeration ends.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseConnection connection, IEnumerable<int> commonIds)
        {
            // Because the method is an iterator, this check runs on the first MoveNext, not when
            // the method is called.
            if (commonIds == null)
                throw new ArgumentNullException("commonIds");

            // Ids are queried in groups of fifty, so each generated statement carries at most
            // fifty ids; an empty sequence runs no query.
            foreach (int[] commonIdBatch in commonIds.Batch(50))
            {
                foreach (ActivityReportCommonGroup group in connection
                    .EnumerateValues(
                        _activityDatabaseProvider.GetGroupReportCommonGroupsSql(commonIdBatch))
                    .Select(ActivityReportCommonGroup.Create))
                {
                    yield return group;
                }
            }
        }

        private IEnumerable<ActivityReportCommonGroupList> EnumerateCommonGroupLists(IDatabaseConnection connection, IEnumerable<int> commonIds)
        {
            if (commonIds == null)
                throw new ArgumentNullException("commonIds");

            // Same fifty-id batching as the common groups; a list spanning batches comes back as
            // separate rows.
            foreach (int[] commonIdBatch in commonIds.Batch(50))
            {
                foreach (ActivityReportCommonGroupList groupList in connection
                    .EnumerateValues(
                        _activityDatabaseProvider.GetCommonGroupListSql(commonIdBatch))
                    .Select(ActivityReportCommonGroupList.Create))
                {
                    yield return groupList;
                }
            }
        }

        #endregion


        #region GetReportId

        private async Task<int?> GetReportIdAsync(IDatabaseConnection connection, string timelinePublishKey, CancellationToken cancellationToken)
        {
            Dictionary<string, int> map = await _reportingDatabase.GetReportIdsByTimelinePublishKeysAsync(connection, ReportName, new[] { timelinePublishKey }, null, cancellationToken).ConfigureAwait(false);
            // Null means no report of this kind is stored for the key.
            return map.TryGetValue(timelinePublishKey, out int value) ? value : (int?) null;
        }

        private async Task<int[]> GetReportIdsAsync(IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
            Dictionary<string, int> map = await _reportingDatabase.GetReportIdsByTimelinePublishKeysAsync(connection, ReportName, timelinePublishKeys, null, cancellationToken).ConfigureAwait(false);
            // Keeps only keys that resolved to a report, in the order of timelinePublishKeys, so
            // the result may be shorter than the input and no longer lines up with it by index.
            // Duplicate keys yield duplicate ids.
            return timelinePublishKeys.Select(x => map.TryGetValue(x, out int value) ? value : (int?) null).Where(x => x != null).Cast<int>().ToArray();
        }

        private Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
             return _reportingDatabase.GetTimelinePublishKeysByReportIdsAsync(connection, ReportName, timelinePublishKeys, null, cancellationToken);
        }
        
        
        #endregion
    }
}
