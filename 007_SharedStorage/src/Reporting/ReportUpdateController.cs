using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Timelines;

namespace Shared.Storage.Reporting
{
	/// <summary>
	/// Runs every report generator's updater, now and then while updating is started; one run at a
	/// time.
	/// </summary>
	public class ReportUpdateController
	{
		private static readonly TimeSpan UpdateInterval = TimeSpan.FromSeconds(10);

		private readonly TimelineReportUpdater[] _reportUpdaters;
		private readonly IObserver<ReportStatusChanged> _reportStatusObserver;
		private readonly SemaphoreSlim _updateLock = new SemaphoreSlim(1, 1);
		private CancellationTokenSource _stopSource;
		private Task _updating;

		public ReportUpdateController(IEnumerable<IReportGenerator> reportGenerators, ITimelineService timelineService, IObserver<ReportStatusChanged> reportStatusObserver)
		{
			_reportUpdaters = reportGenerators.Select(g => new TimelineReportUpdater(g, timelineService, reportStatusObserver)).ToArray();
			_reportStatusObserver = reportStatusObserver;
		}

		public void StartUpdating()
		{
			if (_updating != null)
				return;
			_stopSource = new CancellationTokenSource();
			var stopToken = _stopSource.Token;
			_reportUpdaters.Each(u => _reportStatusObserver.OnNext(new ReportStatusChanged(ReportStatusChangeType.ReportGeneratorStarted, u.ReportGenerator, null, null)));
			_updating = Task.Run(async () =>
			{
				while (!stopToken.IsCancellationRequested)
				{
					await UpdateReportsAsync(stopToken).ConfigureAwait(false);
					await Task.Delay(UpdateInterval, stopToken).ContinueWith(_ => { }).ConfigureAwait(false);
				}
			});
		}

		public async Task StopUpdatingAsync(CancellationToken cancellationToken)
		{
			if (_updating == null)
				return;
			_stopSource.Cancel();
			await Task.WhenAny(_updating, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
			_updating = null;
			_reportUpdaters.Each(u => _reportStatusObserver.OnNext(new ReportStatusChanged(ReportStatusChangeType.ReportGeneratorStopped, u.ReportGenerator, null, null)));
		}

		/// <summary>
		/// A generator that fails as a whole is reported; the others still run.
		/// </summary>
		public async Task UpdateReportsAsync(CancellationToken cancellationToken)
		{
			await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				foreach (var updater in _reportUpdaters)
				{
					try
					{
						await updater.UpdateReportsAsync(cancellationToken).ConfigureAwait(false);
					}
					catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
					{
						_reportStatusObserver.OnNext(new ReportStatusChanged(ReportStatusChangeType.ReportGeneratorError, updater.ReportGenerator, null, ex));
					}
				}
			}
			catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
			{
			}
			finally
			{
				_updateLock.Release();
			}
		}
	}
}
