using System;
using Oblatix.CyveTor.Shared.Logging;

namespace Shared.Storage.Reporting.Diagnostics
{
    /// <summary>
    /// Writes report generator starts, stops and errors to the application log while started.
    /// </summary>
    public class ReportingDiagnosticsWatcher
    {
        private readonly IObservable<ReportStatusChanged> _reportStatusChanges;
        private IDisposable _subscription;

        public ReportingDiagnosticsWatcher(IObservable<ReportStatusChanged> reportStatusChanges)
        {
            _reportStatusChanges = reportStatusChanges;
        }

        public void Start()
        {
            _subscription = _reportStatusChanges.Subscribe(new StatusObserver());
        }

        public void Stop()
        {
            _subscription?.Dispose();
            _subscription = null;
        }

        private class StatusObserver : IObserver<ReportStatusChanged>
        {
            public void OnNext(ReportStatusChanged value)
            {
                var reportName = ReportNames.Get(value.ReportGenerator);
                if (value.Exception != null)
                    ApplicationLog.WriteError(new Exception($"Report '{reportName}' {value.ChangeType} {value.TimelinePublishKey}", value.Exception));
                else
                    ApplicationLog.WriteInfo($"Report '{reportName}' {value.ChangeType} {value.TimelinePublishKey}");
            }

            public void OnError(Exception error)
            {
            }

            public void OnCompleted()
            {
            }
        }
    }
}
