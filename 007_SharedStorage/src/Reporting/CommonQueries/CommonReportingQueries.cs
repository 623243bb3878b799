using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Reporting.ActivityReport.Sql;
using Shared.Storage.Reporting.ReportQueries;
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.CommonQueries
{
	/// <summary>
	/// Pieces the report queries share: which time tables cover a date range, the periods of a
	/// range, and which timelines belong to which team.
	/// </summary>
	public class CommonReportingQueries
	{
		private readonly TeamDatabase _teamDatabase;

		public CommonReportingQueries(TeamDatabase teamDatabase)
		{
			_teamDatabase = teamDatabase;
		}

		/// <summary>
		/// Hour ranges per time table covering fromDate through toDate, days starting shiftDayStart
		/// hours late. With a coarser table rule its whole periods inside the range are read from
		/// that table and the rest from the day table; a shifted day start always reads days, since
		/// the coarser tables are kept by calendar hour.
		/// </summary>
		public Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> GetHourQueryByTable(Date fromDate, Date toDate, int tableRuleIndex, int shiftDayStart)
		{
			var fromHour = fromDate.StartHour() + shiftDayStart;
			var toHour = toDate.AddDays(1).StartHour() + (shiftDayStart - 1);
			var dayRule = ActivityReportTimeTableRules.All[ActivityReportTimeTableRules.DayRuleIndex];
			var queries = new List<TableHourQuery>();

			if (tableRuleIndex == ActivityReportTimeTableRules.DayRuleIndex || shiftDayStart != 0)
			{
				queries.Add(new TableHourQuery(dayRule.TimeGrouping, TableHourQueryKey.NoSign, dayRule.CreateRange(fromHour, toHour, 0, 0)));
			}
			else
			{
				var rule = ActivityReportTimeTableRules.All[tableRuleIndex];
				for (var start = fromHour; start <= toHour;)
				{
					var periodStart = rule.StartHour(start, toHour);
					var periodEnd = rule.EndHour(start, toHour);
					if (periodStart >= fromHour && periodEnd <= toHour)
						queries.Add(new TableHourQuery(rule.TimeGrouping, TableHourQueryKey.NoSign, rule.CreateRange(periodStart, periodEnd, 0, 0)));
					else
						queries.Add(new TableHourQuery(dayRule.TimeGrouping, TableHourQueryKey.NoSign, dayRule.CreateRange(periodStart > fromHour ? periodStart : fromHour, periodEnd < toHour ? periodEnd : toHour, 0, 0)));
					start = periodEnd + 1;
				}
			}

			var index = 0;
			return queries.GroupBy(q => q.Key).ToDictionary(g => g.Key, g => g.Select(q =>
			{
				var i = index++;
				return Tuple.Create(DbQueryParameter.Create("FromHour" + i, q.From.StartDateTime), DbQueryParameter.Create("ToHour" + i, q.To.StartDateTime));
			}).ToArray());
		}

		/// <summary>
		/// The start of every period from the one holding fromDate through toDate.
		/// </summary>
		public IEnumerable<Date> GetStartDates(Date fromDate, Date toDate, GroupByTime groupBy, DayOfWeek firstDayOfWeek)
		{
			var reportingDateHelper = new ReportingDateHelper(firstDayOfWeek);
			for (var date = reportingDateHelper.GetStartDate(fromDate, groupBy); date <= toDate; date = reportingDateHelper.GetNextStartDate(date, groupBy))
				yield return date;
		}

		/// <summary>
		/// A timeline belongs to each team that has its owner as a member, on any device or on the
		/// timeline's device.
		/// </summary>
		public async Task<IReadOnlyDictionary<CommonReportTeam, CommonReportTimeline[]>> GetTimelinesByTeamAsync(CommonReportTimeline[] timelines, CancellationToken cancellationToken)
		{
			var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			return teams.ToDictionary(
				t => new CommonReportTeam { TeamId = t.TeamId, Name = t.Name, Members = t.Members.ToArray() },
				t => timelines.Where(tl => tl.Owner != null && t.Members.Any(m => m.Includes(tl.Owner.UserId, tl.DeviceName))).ToArray());
		}
	}
}
