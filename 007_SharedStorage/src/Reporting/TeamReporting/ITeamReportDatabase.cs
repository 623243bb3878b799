/*
 * Reads, updates and deletes the team report and lists its teams. GetReportTimestampAsync and
 * UpdateReportAsync both return a RandomSequence, which is the type DeleteReportAsync takes as its
 * timestamp.
 */
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Reporting.TeamReporting;

namespace Shared.Storage.Reporting.TeamReporting
{
    public interface ITeamReportDatabase
    {
        Task<RandomSequence> GetReportTimestampAsync(CancellationToken cancellationToken);

        Task<RandomSequence> UpdateReportAsync(
            TeamReportUpdate reportUpdate,
            CancellationToken cancellationToken);

        Task DeleteReportAsync(
            RandomSequence timestamp,
            CancellationToken cancellationToken);

        Task<ReportTeam[]> GetTeamsAsync(
            CancellationToken cancellationToken);
    }
}
