/*
 * Stores the environment report: UpdateReportAsync applies an update and returns a RandomSequence,
 * the type GetReportTimestampAsync reads and DeleteReportAsync takes; environments can be read
 * back.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;

namespace Shared.Storage.Reporting.EnvironmentReporting {
	public interface IEnvironmentReportDatabase {
		Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
		Task<RandomSequence> UpdateReportAsync([NotNull] EnvironmentReportUpdate reportUpdate, CancellationToken cancellationToken);
		Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);

		Task<ReportEnvironment[]> GetEnvironmentsAsync(CancellationToken cancellationToken);
	}
}
