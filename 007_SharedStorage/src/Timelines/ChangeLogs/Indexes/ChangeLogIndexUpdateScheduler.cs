using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Logging;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines.ChangeLogs.Indexes
{
    /// <summary>
    /// Runs scheduled index updates one after another in the background. An index not valid for
    /// its change log's kind is deleted instead; a request already waiting is not queued twice.
    /// </summary>
    public class ChangeLogIndexUpdateScheduler
    {
        private readonly ITimelineIndexService _timelineIndexService;
        private readonly IChangeLogIndexDatabase _changeLogIndexDatabase;
        private readonly Queue<Request> _queue = new Queue<Request>();
        private readonly HashSet<string> _queued = new HashSet<string>();
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0);
        private CancellationTokenSource _cancellationTokenSource;
        private Task _worker;

        public ChangeLogIndexUpdateScheduler(ITimelineIndexService timelineIndexService, IChangeLogIndexDatabase changeLogIndexDatabase)
        {
            _timelineIndexService = timelineIndexService;
            _changeLogIndexDatabase = changeLogIndexDatabase;
        }

        public void Schedule(string indexName, string changeLogKey, ChangeLogType changeLogType, string timelineKey, ChangeLogSchema schema)
        {
            lock (_queue)
            {
                if (!_queued.Add(changeLogKey + "/" + indexName))
                    return;
                _queue.Enqueue(new Request(indexName, changeLogKey, changeLogType, schema));
            }
            _signal.Release();
        }

        public void Start()
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _worker = RunAsync(_cancellationTokenSource.Token);
        }

        public async Task StopAsync()
        {
            if (_worker == null)
                return;
            _cancellationTokenSource.Cancel();
            try
            {
                await _worker.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            _worker = null;
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                await _signal.WaitAsync(cancellationToken).ConfigureAwait(false);
                Request request;
                lock (_queue)
                {
                    request = _queue.Dequeue();
                    _queued.Remove(request.ChangeLogKey + "/" + request.IndexName);
                }
                try
                {
                    if (Array.IndexOf(ChangeLogIndexes.GetAllValid(request.ChangeLogType), request.IndexName) >= 0)
                    {
                        await _timelineIndexService.UpdateIndexAsync(request.ChangeLogKey, request.Schema, request.IndexName, null, cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        var index = await _changeLogIndexDatabase.GetChangeLogIndexAsync(request.ChangeLogKey, request.IndexName, cancellationToken).ConfigureAwait(false);
                        if (index != null)
                            await _changeLogIndexDatabase.DeleteChangeLogIndexAsync(index.ChangeLogKey, index.IndexName, index.Timestamp, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception exception) when (!(exception is OperationCanceledException))
                {
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        private class Request
        {
            public Request(string indexName, string changeLogKey, ChangeLogType changeLogType, ChangeLogSchema schema)
            {
                IndexName = indexName;
                ChangeLogKey = changeLogKey;
                ChangeLogType = changeLogType;
                Schema = schema;
            }

            public string IndexName { get; }
            public string ChangeLogKey { get; }
            public ChangeLogType ChangeLogType { get; }
            public ChangeLogSchema Schema { get; }
        }
    }
}
