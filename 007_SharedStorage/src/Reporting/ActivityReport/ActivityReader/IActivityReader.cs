using System;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Shared.Storage.Reporting.ReportQueries.Usage;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting.ActivityReport.ActivityReader
{
    public interface IActivityReader
    {
        Task<ActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, bool getAllFolders, CancellationToken cancellationToken);
        Task<ActivityUpdateResult> GetUpdatesAsync(Timeline timeline, Report report, DateTime fromTime, DateTime toTime, RandomSequence lastChangeId, CancellationToken cancellationToken);
        Task EnumerateActivitiesWithTimelinePublishKeysAsync(Timeline[] timelines, DateTime fromTime, DateTime toTime, string[] groupKeyHashes, int shiftDayStart, UsageSingleGetDetailsQuery query, Func<ActivityReaderWithTimelinePublishKeyResult[], CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);
        Task EnumerateActivitiesAsync(Timeline timeline, DateTime fromTime, DateTime toTime, Func<ActivityReaderResult, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);
    }
}
