/*
 * Builds the raw data for an untagged-time report for one user. It finds the user's tag and
 * computer-usage timelines and fetches their activity records for a date range moved by a
 * day-start offset. Active records become time intervals, grouped by timeline key.
 * GetTimelinesAsync picks the timelines. GetAsync maps publish keys to timeline keys, and only
 * timelines with an entry in the returned activities enter the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Reporting.ActivityReport;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting.ReportQueries.UntaggedTime
{
	public class UntaggedTimeReports
	{
		private readonly ITimelineService _timelineService;
		private readonly IActivityReportDatabase _activityReportDatabase;

		public UntaggedTimeReports(ITimelineService timelineService, IActivityReportDatabase activityReportDatabase)
		{
			_timelineService = timelineService;
			_activityReportDatabase = activityReportDatabase;
		}

		public async Task<UntaggedTimeReportResult> GetAsync(GetUntaggedTimeQuery query, CancellationToken cancellationToken)
		{
			Timeline[] timelines = await GetTimelinesAsync(query.UserId, cancellationToken).ConfigureAwait(false);
            
			// ToDictionary throws if two of the user's timelines share a publish key.
			Dictionary<string, Timeline> timelinesByTimelinePublishKey = timelines.ToDictionary(x => x.PublishKey);
			// The report days run from the shifted start of the first day to that of the day after the last.
			DateTime fromTime = query.FromDate.DateTime.AddHours(query.ShiftDayStart);
			// Example: FromDate on day D, ToDate on day D+2 and ShiftDayStart 4 give the range D
			// 04:00 to D+3 04:00.
			DateTime toTime = query.ToDate.AddDays(1).DateTime.AddHours(query.ShiftDayStart);

			Dictionary<string, ActiveTimeActivity[]> multiTimelineActiveTimes =
					await _activityReportDatabase.GetSimpleActivitiesAsync(timelinesByTimelinePublishKey.Keys.ToArray(), fromTime, toTime, cancellationToken).ConfigureAwait(false);

			var activeTimesByTimelineKey =
				multiTimelineActiveTimes.ToDictionary(k => timelinesByTimelinePublishKey[k.Key].TimelineKey, 
					k => k.Value
						.Where(a => a.IsActive ?? true)
						.Select(CreateIntervalFromActivity)
						.ToArray());
            
			return new UntaggedTimeReportResult(timelines
                .Where(t => activeTimesByTimelineKey.Keys.Contains(t.TimelineKey)) //filter only timelines which are active for the given time (workday).
                .ToDictionary(t => t.TimelineKey, t => t), activeTimesByTimelineKey, fromTime, toTime);
		}

        private Interval<DateTime> CreateIntervalFromActivity(ActiveTimeActivity activityReportActivity)
        {
            return new Interval<DateTime>(activityReportActivity.StartTime, activityReportActivity.EndTime);
        }

		private async Task<Timeline[]> GetTimelinesAsync(int userId, CancellationToken cancellationToken)
		{
			// Schema names of the two group types, matched against each timeline's schema type
			// name.
			string[] schemaNames = new[] { ReportGroupType.Tag, ReportGroupType.ComputerUsage }.Select(ReportGroupTypeMap.GetSchemaName).ToArray();

			// Loads every timeline from the service, then keeps only those with a matching schema
			// and owned by the user.
			Timeline[] timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => schemaNames.Contains(t.Schema.Type.Name)).Where(t => t.OwnerId == userId).ToArray();
			return timelines;
		}
	}
}
