using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting
{
	/// <summary>
	/// Brings the reports of one report generator up to the timelines' last changes, following each
	/// timeline through a subscription named after the report.
	/// </summary>
	public class TimelineReportUpdater
	{
		private const int MaxChangeCount = 1000;

		private readonly ITimelineService _timelineService;
		private readonly IObserver<ReportStatusChanged> _reportStatusObserver;

		public TimelineReportUpdater(IReportGenerator reportGenerator, ITimelineService timelineService, IObserver<ReportStatusChanged> reportStatusObserver)
		{
			ReportGenerator = reportGenerator;
			_timelineService = timelineService;
			_reportStatusObserver = reportStatusObserver;
		}

		public IReportGenerator ReportGenerator { get; }

		/// <summary>
		/// A failing timeline is reported and skipped; reports of timelines that are gone are
		/// deleted.
		/// </summary>
		public async Task UpdateReportsAsync(CancellationToken cancellationToken)
		{
			await ReportGenerator.BeforeUpdateReportsAsync(cancellationToken).ConfigureAwait(false);
			var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(ReportGenerator.IsTimelineValid).ToArray();
			foreach (var timeline in timelines)
			{
				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					await UpdateReportAsync(timeline, cancellationToken).ConfigureAwait(false);
				}
				catch (Exception ex) when (!(ex is OperationCanceledException))
				{
					_reportStatusObserver.OnNext(new ReportStatusChanged(ReportStatusChangeType.ReportError, ReportGenerator, timeline.PublishKey,
						new TimelineReportException(this, $"Report of timeline '{timeline.TimelineKey}' could not be updated.", ex)));
				}
			}

			var publishKeys = timelines.Select(t => t.PublishKey).ToArray();
			foreach (var report in (await ReportGenerator.GetReportsAsync(cancellationToken).ConfigureAwait(false)).Where(r => !publishKeys.Contains(r.TimelinePublishKey)))
			{
				await ReportGenerator.DeleteReportAsync(report.TimelinePublishKey, report.Timestamp, cancellationToken).ConfigureAwait(false);
				var subscription = await _timelineService.GetSubscriptionAsync(ReportNames.Get(ReportGenerator), report.TimelinePublishKey, cancellationToken).ConfigureAwait(false);
				if (subscription != null)
					await _timelineService.DeleteSubscriptionAsync(subscription.SubscriptionKey, subscription.Timestamp, cancellationToken).ConfigureAwait(false);
			}
			await ReportGenerator.CollectGarbageAsync(cancellationToken).ConfigureAwait(false);
		}

		public async Task<Report> UpdateReportAsync(Timeline timeline, CancellationToken cancellationToken)
		{
			var reportName = ReportNames.Get(ReportGenerator);
			var subscription = await _timelineService.GetSubscriptionAsync(reportName, timeline.PublishKey, cancellationToken).ConfigureAwait(false)
				?? await _timelineService.CreateSubscriptionAsync(reportName, timeline.TimelineKey, timeline.PublishKey, cancellationToken).ConfigureAwait(false);
			var report = await ReportGenerator.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false)
				?? new Report(reportName, timeline.TimelineKey, timeline.PublishKey, subscription.SubscriptionKey, null, null, DateTime.UtcNow);

			var subscriptionTimestamp = subscription.Timestamp;
			while (await ReportGenerator.DoesTimelineRequireUpdateAsync(report, timeline, cancellationToken).ConfigureAwait(false))
			{
				var timelineChanges = await _timelineService.GetNewChangesAsync(timeline.TimelineKey, report.SubscriptionPosition, MaxChangeCount, cancellationToken).ConfigureAwait(false);
				timeline = timelineChanges.Timeline;
				if (timelineChanges.Changes.Length == 0)
					break;

				report = await ReportGenerator.UpdateReportAsync(report, timeline, timelineChanges.Changes, cancellationToken).ConfigureAwait(false);
				subscriptionTimestamp = await _timelineService.UpdateSubscriptionAsync(subscription.SubscriptionKey, report.SubscriptionPosition, subscriptionTimestamp, cancellationToken).ConfigureAwait(false);
			}
			return report;
		}
	}
}
