/*
 * Ranks report groups by tracked time for a date range and weekday and hour filters, largest
 * first. GetAsync builds one hour query per table and uses it for two database calls: the grand
 * total of seconds and the per-group seconds keyed by common id. Each group's seconds become hours
 * and then get a key, name, color and share of the total. Groups take these from the common group
 * rows, while tag combinations use the combination text and a color chosen from its first tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Tags;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroups
{
    public class TopGroupsReports
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly IActivityReportDatabase _activityReportDatabase;

        public TopGroupsReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
        {
            _commonReportingQueries = commonReportingQueries;
            _activityReportDatabase = activityReportDatabase;
        }

        /// <summary>
        /// Groups ranked by hours, largest first; tag reports rank tag combinations, so each tagged
        /// second counts once.
        /// </summary>
        public async Task<GroupReportResult[]> GetAsync(GetTopGroupsQuery query, CancellationToken cancellationToken)
        {
            // A group type is required because it selects the table type below.
            if (query.ReportQuery.GroupType == null)
                throw new ArgumentException("ReportGroupType", "" + query.ReportQuery.GroupType);

            var isTag = query.ReportQuery.GroupType == ReportGroupType.Tag;
            // Tag reports read the group list time type; every other group type is cast straight
            // to its byte value.
            var reportGroupType = isTag ? ActivityReportTables.GroupListTimeType : (byte)query.ReportQuery.GroupType.Value;
            var timelinePublishKeys = query.ReportQuery.GetTimelinePublishKeys();
            // Rule index 0 is used when every weekday is selected, otherwise
            // ActivityReportTimeTableRules.DayRuleIndex.
            var hourQueryByTable = _commonReportingQueries.GetHourQueryByTable(query.FromDate, query.ToDate,
                query.IsAllDaysOfWeek() ? 0 : ActivityReportTimeTableRules.DayRuleIndex, query.ReportQuery.ShiftDayStart);

            // The total over all groups, with the same filters, becomes the denominator for every
            // HourPercentage.
            var totalSeconds = await _activityReportDatabase.GetTotalSecondsAsync(timelinePublishKeys, reportGroupType, hourQueryByTable,
                query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);
            var topGroups = await _activityReportDatabase.GetTopGroupsAsync(timelinePublishKeys, reportGroupType, query.MaxResultCount, hourQueryByTable,
                query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);

            // Seconds become hours, for example 5400 seconds gives 1.5 hours; ToDictionary throws
            // if a common id repeats.
            var groups = topGroups.ToDictionary(g => g.Key, g => new GroupReportResult { CommonId = g.Key, TotalHours = g.Value / 3600.0 });
            if (isTag)
                await FillTagsWithDetails(groups, totalSeconds / 3600.0, cancellationToken).ConfigureAwait(false);
            else
                await FillGroupsWithDetails(groups, totalSeconds / 3600.0, cancellationToken).ConfigureAwait(false);
            // The sort happens after the details are filled, so a group without a detail row still
            // appears, with null Key, Name and Color and zero percentage.
            return groups.Values.OrderByDescending(g => g.TotalHours).ToArray();
        }

        private async Task FillGroupsWithDetails(Dictionary<int, GroupReportResult> groups, double totalHours, CancellationToken cancellationToken)
        {
            // With no groups, the details lookup is skipped.
            if (groups.Count > 0)
            {
                var activityReportCommonGroups = await _activityReportDatabase.GetCommonGroupsAsync(groups.Keys, cancellationToken).ConfigureAwait(false);

                foreach (var g in activityReportCommonGroups)
                {
                    GroupReportResult r;
                    // Detail rows whose id was not among the top groups are ignored.
                    if (groups.TryGetValue(g.CommonId, out r))
                    {
                        r.Key = g.Key;
                        r.Name = g.Name;
                        r.Color = g.Color;
                        // For example, 1.5 hours out of a 6 hour total gives 0.25.
                        r.HourPercentage = r.TotalHours / totalHours;
                    }
                }
            }
        }

        private async Task FillTagsWithDetails(Dictionary<int, GroupReportResult> groupLists, double totalHours, CancellationToken cancellationToken)
        {
            if (groupLists.Count > 0)
            {
                var activityReportCommonGroupLists = await _activityReportDatabase.GetCommonGroupListsAsync(groupLists.Keys, cancellationToken).ConfigureAwait(false);

                foreach (var g in activityReportCommonGroupLists)
                {
                    GroupReportResult r;
                    if (groupLists.TryGetValue(g.CommonId, out r))
                    {
                        // The first single tag of the combination seeds the color; First throws if
                        // the combination yields no tag.
                        var tag = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(g.Key).First();

                        r.Key = g.Key;
                        // A tag combination has no separate name, so its key text is shown as the
                        // name.
                        r.Name = g.Key;
                        r.Color = ColorHelper.ToRgbString(RandomColorGenerator.GetRandomColor(tag));
                        r.HourPercentage = r.TotalHours / totalHours;
                    }
                }
            }
        }
    }
}
