using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Logging;

namespace CyveTor.Client.TagCombinations.ServerTagCombinations
{
    /// <summary>
    /// Copies the primary server's tag combinations into the stored list; the stored cache
    /// timestamp is the etag, so an unchanged list is not written again.
    /// </summary>
    public class ServerTagCombinationListSynchronizationService
    {
        private readonly ServerTagCombinationListService _serverTagCombinationListService;
        private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
        private readonly GlobalAppSettings _appSettings;
        private readonly Subject<ServerTagCombinationListSynchronizationStatusChanged> _statusChangedSubject = new Subject<ServerTagCombinationListSynchronizationStatusChanged>();

        public ServerTagCombinationListSynchronizationService(ServerTagCombinationListService serverTagCombinationListService, ITagCombinationListDatabase tagCombinationListDatabase, GlobalAppSettings appSettings)
        {
            _serverTagCombinationListService = serverTagCombinationListService;
            _tagCombinationListDatabase = tagCombinationListDatabase;
            _appSettings = appSettings;
        }

        public IObservable<ServerTagCombinationListSynchronizationStatusChanged> Observe()
        {
            return _statusChangedSubject;
        }

        public async Task SynchronizeAsync(CancellationToken cancellationToken)
        {
            var server = _appSettings.GetSnapshot().GetServer();
            if (server == null || server.IsSyncPaused)
                return;

            _statusChangedSubject.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Started);
            try
            {
                var stored = await _tagCombinationListDatabase.GetTagCombinationListAsync(cancellationToken).ConfigureAwait(false);
                var serverList = await _serverTagCombinationListService.GetServerTagCombinationListAsync(server, stored?.CacheTimestamp, cancellationToken).ConfigureAwait(false);
                if (serverList.TagCombinations != null)
                {
                    await _tagCombinationListDatabase.SaveTagCombinationListAsync(
                        new TagCombinationList(serverList.ETag, serverList.TagCombinations, stored?.Timestamp), cancellationToken).ConfigureAwait(false);
                }

                _statusChangedSubject.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Completed);
            }
            catch (OperationCanceledException)
            {
                _statusChangedSubject.OnNext(ServerTagCombinationListSynchronizationStatusChanged.Canceled);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                _statusChangedSubject.OnNext(ServerTagCombinationListSynchronizationStatusChanged.ErrorOccured(e));
            }
        }
    }
}
