/*
 * Reads, updates and deletes the user report and lists its users. GetReportTimestampAsync and
 * UpdateReportAsync both return a RandomSequence, which is the type DeleteReportAsync takes as its
 * timestamp.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Reporting.UserReporting;

namespace Shared.Storage.Reporting.UserReporting
{
    public interface IUserReportDatabase
    {
        Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);

        Task<RandomSequence> UpdateReportAsync(
            UserReportUpdate reportUpdate,
            CancellationToken cancellationToken);

        Task DeleteReportAsync(
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        Task<ReportUser[]> GetUsersAsync(
            CancellationToken cancellationToken);
    }
}
