/*
 * Stores the category report: UpdateReportAsync applies an update and returns a RandomSequence,
 * the same type GetReportTimestampAsync reads and DeleteReportAsync takes; categories and category
 * groups can be read back.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;

namespace Shared.Storage.Reporting.CategoryReporting {
	public interface ICategoryReportDatabase {
		Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);
		Task<RandomSequence> UpdateReportAsync([NotNull] CategoryReportUpdate reportUpdate, CancellationToken cancellationToken);
		Task DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken);

		Task<ReportCategory[]> GetCategoriesAsync(CancellationToken cancellationToken);
		Task<ReportCategoryGroup[]> GetCategoryGroupsAsync(CancellationToken cancellationToken);
	}
}
