/*
 * Reads activity report common groups and group lists from the database in batches of ids, and
 * looks up timeline publish keys for this report. The two enumerators are lazy iterators, so their
 * queries run only while the caller enumerates them, using the supplied connection. The key lookup
 * passes its work to the shared reporting database, scoped by this report's name.
 */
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
using Shared.Storage.Reporting.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    public partial class SqlActivityReportDatabase : IActivityReportDatabase
    {
        #region Constants

        /// <summary>
        /// Resolved once from the generator type so that every reporting lookup in this class uses
        /// the same report name.
        /// </summary>
        private static readonly string ReportName = ReportNames.Get<ActivityReportGenerator>();

        #endregion


        #region Internal

        /// <summary>
        /// Because this is an iterator, the null check and every query are deferred until the first
        /// MoveNext, so the connection must still be open while the caller enumerates.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroup> EnumerateCommonGroups(IDatabaseConnection connection, IEnumerable<int> commonIds)
        {
            if (commonIds == null)
                throw new ArgumentNullException("commonIds");

            // Ids go out in batches of 50; for example, 120 ids would run three queries of 50, 50
            // and 20.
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

        /// <summary>
        /// Follows the same deferred, batched pattern as EnumerateCommonGroups, using the group
        /// list query and factory.
        /// </summary>
        private IEnumerable<ActivityReportCommonGroupList> EnumerateCommonGroupLists(IDatabaseConnection connection, IEnumerable<int> commonIds)
        {
            if (commonIds == null)
                throw new ArgumentNullException("commonIds");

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

        /// <summary>
        /// Delegates to the reporting database, adding ReportName so that only keys belonging to
        /// the activity report are matched.
        /// </summary>
        private Task<Dictionary<int, string>> GetTimelinePublishKeysByReportIdsAsync(IDatabaseConnection connection, string[] timelinePublishKeys, CancellationToken cancellationToken)
        {
             return _reportingDatabase.GetTimelinePublishKeysByReportIdsAsync(connection, ReportName, timelinePublishKeys, null, cancellationToken);
        }
        
        
        #endregion
    }
}
