/*
 * Queues synchronization with every valid replication server shortly after a timeline save changes
 * the committed range of the public change log. Start subscribes to save events, which are
 * delivered on the task pool, and Stop disposes the subscription. A single lock guards the
 * subscription field and every handler run, so events that arrive after Stop has cleared the field
 * are ignored.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Client.Synchronization;
using Shared.Storage.Timelines;

namespace CyveTor.Client.Storage.Synchronization
{
	public class ReplicationServerSynchronizationScheduler
	{
		private readonly IObservable<TimelineSavedEvent> _timelineSavedObservable;

		private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;

		private readonly GlobalAppSettings _appSettings;

		private readonly object _syncRoot = new object();

		private IDisposable _timelineSavedSubscription;

		public ReplicationServerSynchronizationScheduler(IObservable<TimelineSavedEvent> timelineSavedObservable, ServerSynchronizationScheduler serverSynchronizationScheduler, GlobalAppSettings appSettings)
		{
			_timelineSavedObservable = timelineSavedObservable;
			_serverSynchronizationScheduler = serverSynchronizationScheduler;
			_appSettings = appSettings;
		}

		public void Start()
		{
			lock (_syncRoot)
			{
				if (_timelineSavedSubscription != null)
				{
					throw new InvalidOperationException("Already started");
				}

				// Calling Start again before Stop throws rather than stacking a second
				// subscription.
				_timelineSavedSubscription = _timelineSavedObservable.ObserveOn(Schedulers.TaskPool).Subscribe(OnTimelineSaved);
			}
		}

		public void Stop()
		{
			lock (_syncRoot)
			{
				_timelineSavedSubscription?.Dispose();
				_timelineSavedSubscription = null;
			}
		}

		private void OnTimelineSaved(TimelineSavedEvent value)
		{
			lock (_syncRoot)
			{
				// A null field means Stop already ran, and a save that produced no timeline is
				// skipped as well.
				if (_timelineSavedSubscription == null || value.TimelineAfterSave == null)
				{
					return;
				}

				// On a first save the before-range is null and the after-range is not, so Equals
				// is false and new timelines do trigger scheduling.
				if (Equals(value.TimelineBeforeSave?.PublicChangeLog?.CommitedRange, value.TimelineAfterSave.PublicChangeLog.CommitedRange))
				{
					return;
				}

				// The snapshot is taken per event, so server list changes apply to the next save;
				// each replication server is scheduled with a three-second delay.
				_appSettings.GetSnapshot().GetAllValidServers().Where(s => s.ServerType == SettingsServerType.Replication).Each(s => _serverSynchronizationScheduler.Schedule(s.Id, TimeSpan.FromSeconds(3)));
			}
		}
	}
}
