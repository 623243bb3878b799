/*
 * Ranks teams, users or devices by total recorded hours for a report query. GetAsync checks the
 * group type, turns optional group keys into common group ids, then branches on GroupBy. Each
 * branch gets seconds per timeline publish key from GetTotalSecondsByTimelinePublishkeyAsync and
 * maps those keys back to the query's timelines. It then sums hours per team, user or device and
 * returns the largest MaxResultCount totals in descending order. No state is kept between calls
 * beyond the two injected dependencies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.CommonQueries;

namespace Shared.Storage.Reporting.ReportQueries.TopGroupUsers
{
  public class TopGroupUsersReports
  {
    private readonly CommonReportingQueries _commonReportingQueries;
    private readonly IActivityReportDatabase _activityReportDatabase;

    public TopGroupUsersReports(CommonReportingQueries commonReportingQueries, IActivityReportDatabase activityReportDatabase)
    {
      _commonReportingQueries = commonReportingQueries;
      _activityReportDatabase = activityReportDatabase;
    }

    public async Task<TopGroupUserViewModel[]> GetAsync(GetTopGroupUsersQuery query, CancellationToken cancellationToken)
    {
      // GroupType must be set because it is used to build the common keys below and is passed to
      // the database query.
      if (!query.ReportQuery.GroupType.HasValue)
        throw new ArgumentException(nameof(ReportGroupType), (query.ReportQuery.GroupType == null ? null : query.ReportQuery.GroupType.Value.ToString()) ?? "");

      // Each group key is hashed and paired with the group type as a byte. When GroupKeys is null,
      // both keys and commonGroupIds stay null and null is passed on to the seconds query.
      var keys = query.GroupKeys?.Select(k => new ActivityReportCommonKey((byte)query.ReportQuery.GroupType.Value, ReportHelper.CreateKeyHash(k)));
      // Only the ids of the returned dictionary are kept; its keys are dropped.
      var commonGroupIds = keys != null ? (await _activityReportDatabase.GetCommonGroupIdsAsync(keys, cancellationToken).ConfigureAwait(false)).Values.ToArray() : null;

      switch (query.GroupBy)
      {
        // All is handled the same way as Teams.
        case GroupByUnit.All:
          return await GetByTeamsAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);
        case GroupByUnit.Teams:
          return await GetByTeamsAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);
        case GroupByUnit.Users:
          return await GetByUsersAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);
        case GroupByUnit.Sources:
          return await GetBySourcesAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);
        default:
          throw new ArgumentOutOfRangeException("Unknown value for query.GroupBy: " + query.GroupBy);
      }
    }

    private async Task<TopGroupUserViewModel[]> GetBySourcesAsync(GetTopGroupUsersQuery query, IEnumerable<int> commonGroupIds, CancellationToken cancellationToken)
    {
      // ToDictionary throws if two timelines share a publish key.
      var timelinesByPublishKey = query.ReportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey);

      var totalSecondsByTimelinePublishkey =
        await GetTotalSecondsByTimelinePublishkeyAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);

      // The indexer throws for any returned publish key that has no timeline in the query; the
      // null filter only drops keys whose stored timeline is null.
      var timelines = totalSecondsByTimelinePublishkey
        .Select(kv => new {Timeline = timelinesByPublishKey[kv.Key], Value = (double)kv.Value})
        .Where(x => x.Timeline != null)
        .Select(x => new
        {
          SourceId = TimelineDevice.CreateId(x.Timeline.DeviceName, x.Timeline.Owner.UserId),
          DeviceName = TimelineDevice.CreateName(x.Timeline.DeviceName, x.Timeline.Owner.DisplayName),
          Seconds = x.Value
        });

      // Seconds become hours before summing. For example, two timelines on the same device with
      // 5400 and 1800 seconds give 1.5 + 0.5 = 2.0 hours in one row.
      return timelines
        .GroupBy(x => new {x.SourceId, x.DeviceName}, x => x.Seconds / 3600.0)
        .Select(g => new TopGroupUserViewModel { Id = g.Key.SourceId, Name = g.Key.DeviceName, TotalHours = g.Sum()})
        .OrderByDescending(t => t.TotalHours).Take(query.MaxResultCount).ToArray();
    }

    private async Task<TopGroupUserViewModel[]> GetByUsersAsync(GetTopGroupUsersQuery query, IEnumerable<int> commonGroupIds, CancellationToken cancellationToken)
    {
      var timelinesByPublishKey = query.ReportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey);

      var totalSecondsByTimelinePublishkey =
        await GetTotalSecondsByTimelinePublishkeyAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);

      var timelines = totalSecondsByTimelinePublishkey
        .Select(kv => new {Timeline = timelinesByPublishKey[kv.Key], Value = (double)kv.Value})
        .Where(x => x.Timeline != null)
        .Select(x => new {x.Timeline.Owner.UserId, x.Timeline.Owner.DisplayName, Seconds = x.Value});

      // Rows are keyed by user id and display name together, so one id seen with two names yields
      // two rows.
      return timelines
        .GroupBy(x => new {x.UserId, x.DisplayName}, x => x.Seconds / 3600.0)
        .Select(g => new TopGroupUserViewModel { Id = g.Key.UserId.ToString(), Name = g.Key.DisplayName, TotalHours = g.Sum()})
        .OrderByDescending(t => t.TotalHours).Take(query.MaxResultCount).ToArray();
    }

    private async Task<TopGroupUserViewModel[]> GetByTeamsAsync(GetTopGroupUsersQuery query, IEnumerable<int> commonGroupIds, CancellationToken cancellationToken)
    {
      // A precomputed TimelinesByTeam on the report query is used when present; otherwise the team
      // mapping is loaded.
      var timelinesByTeam = query.ReportQuery.TimelinesByTeam ?? await _commonReportingQueries.GetTimelinesByTeamAsync(query.ReportQuery.Timelines, cancellationToken).ConfigureAwait(false);
      // Each publish key maps to every team that has a timeline with the same TimelineKey. The
      // result may hold several teams or none.
      var teamsByPublishKey = query.ReportQuery.Timelines.ToDictionary(t => t.TimelinePublishKey, 
        t => timelinesByTeam.Where(te => te.Value.Any(tim => tim.TimelineKey == t.TimelineKey)).Select(te => te.Key).ToArray());

      var totalSecondsByTimelinePublishkey =
        await GetTotalSecondsByTimelinePublishkeyAsync(query, commonGroupIds, cancellationToken).ConfigureAwait(false);

      // Publish keys unknown to the query are skipped. A timeline in two teams adds its seconds to
      // both, so 3600 seconds count as 1.0 hour for each team.
      var timelines = totalSecondsByTimelinePublishkey
        .Where(kv => teamsByPublishKey.ContainsKey(kv.Key))
        .SelectMany(kv => teamsByPublishKey[kv.Key].Select(t => new {Team = t, Seconds = kv.Value}));

      // Grouping uses the team object itself as the key, so grouping depends on that type's
      // equality.
      return timelines
        .GroupBy(x => x.Team, x => x.Seconds / 3600.0)
        .Select(g => new TopGroupUserViewModel { Id = g.Key.TeamId.ToString(), Name = g.Key.Name, TotalHours = g.Sum()})
        .OrderByDescending(t => t.TotalHours).Take(query.MaxResultCount).ToArray();
    }

    private async Task<Dictionary<string, int>> GetTotalSecondsByTimelinePublishkeyAsync(GetTopGroupUsersQuery query, IEnumerable<int> commonGroupIds, CancellationToken cancellationToken)
    {
      // A day rule of 0 is passed when every day of the week is selected; otherwise DayRuleIndex
      // is passed.
      var tableByKey = _commonReportingQueries.GetHourQueryByTable(query.FromDate, query.ToDate, query.IsAllDaysOfWeek() ? 0 : ActivityReportTimeTableRules.DayRuleIndex, query.ReportQuery.ShiftDayStart);
      // This method reads GroupType.Value itself, so it checks GroupType again.
      if (!query.ReportQuery.GroupType.HasValue)
        throw new ArgumentException(nameof(ReportGroupType), (query.ReportQuery.GroupType == null ? null : query.ReportQuery.GroupType.Value.ToString()) ?? "");

      return await _activityReportDatabase.GetTotalSecondsByTimelinePublishKeysAsync(
        query.ReportQuery.GetTimelinePublishKeys(), commonGroupIds?.ToArray(), query.ReportQuery.GroupType.Value, tableByKey, query.DaysOfWeek, query.HoursOfDay, query.ReportQuery.ShiftDayStart, cancellationToken).ConfigureAwait(false);
    }
  }
}
