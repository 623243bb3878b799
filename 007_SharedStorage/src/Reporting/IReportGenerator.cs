/*
 * Builds reports from timelines. It can check whether a timeline is valid and whether a report
 * needs updating from a timeline, update a report from a timeline and its changes, and delete a
 * report by publish key and timestamp. Besides reading one or all reports, it offers steps that
 * callers invoke before updating reports or deleting all of them, plus garbage collection and
 * cache clearing.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Reporting {
	public interface IReportGenerator {
		bool IsTimelineValid([NotNull] Timeline timeline);
		Task<bool> DoesTimelineRequireUpdateAsync([NotNull] Report report, [NotNull] Timeline timeline, CancellationToken cancellationToken);
		Task<Report[]> GetReportsAsync(CancellationToken cancellationToken);
		Task<Report> GetReportAsync(string timelinePublishKey, CancellationToken cancellationToken);
		Task BeforeUpdateReportsAsync(CancellationToken cancellationToken);
		Task BeforeDeleteAllReportsAsync(CancellationToken cancellationToken);
		Task<Report> UpdateReportAsync([NotNull] Report report, [NotNull] Timeline timeline, [NotNull] Change[] changes,
			CancellationToken cancellationToken);
		Task DeleteReportAsync(string timelinePublishKey, RandomSequence timestamp, CancellationToken cancellationToken);
		Task CollectGarbageAsync(CancellationToken cancellationToken);
		void ClearCache();
	}
}
