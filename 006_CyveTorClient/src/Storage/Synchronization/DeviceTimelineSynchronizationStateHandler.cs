/*
 * Sets up and repairs the pairing between the local state of this device's own timeline and its
 * remote copy on a settings server. InitializeStatesAsync picks the cached timeline for the device
 * environment and reads its local state. It then makes sure the remote side has a master, creating
 * one if none exists or after deleting a remote copy that uses an older update protocol.
 * HandleSynchronizationExceptionAsync tells the caller which failures count as handled, and it
 * recreates the remote master for one kind of failure.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using CyveTor.Client.Synchronization;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace CyveTor.Client.Storage.Synchronization
{
	public class DeviceTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
	{
		private readonly ITimelineCache _timelineCache;

		private readonly IDeviceInfoReader _deviceInfoReader;

		private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;

		private readonly SettingsServer _server;

		private readonly SettingsServerTimeline _settingsServerTimeline;

		public DeviceTimelineSynchronizationStateHandler(ITimelineCache timelineCache, IDeviceInfoReader deviceInfoReader, IGlobalAppSettingsSnapshot appSettingsSnapshot, SettingsServer server, SettingsServerTimeline settingsServerTimeline)
		{
			_timelineCache = timelineCache;
			_deviceInfoReader = deviceInfoReader;
			_appSettingsSnapshot = appSettingsSnapshot;
			_server = server;
			_settingsServerTimeline = settingsServerTimeline;
		}

		public async Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, Func<bool> continueSync, CancellationToken cancellationToken)
		{
			// The device environment id selects which cached timeline belongs to this device, and
			// this read ignores the caller's cancellation token.
			var deviceInfo = _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result;
			var deviceEnvironmentId = deviceInfo.EnvironmentId;

			// Only timelines in the Device home that the server timeline includes can match, and
			// the first match is used when several do.
			var timeline = _timelineCache.Timelines.FirstOrDefault(t => t.EnvironmentId == deviceEnvironmentId && t.IsIncludedByServerTimeline(TimelineHome.Device, _settingsServerTimeline));

			var localState = timeline == null ? null : await local.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);

			// A null result means there is nothing to synchronize, either because no timeline
			// matched or because it has no local state; continueSync is never consulted.
			if (localState == null)
			{
				return null;
			}

			var remoteState = await remote.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
			// A remote copy not using the Changes protocol is deleted only when the legacy setting
			// says Delete; otherwise it is kept and returned as is.
			if (remoteState != null && remoteState.UpdateProtocol != TimelineUpdateProtocol.Changes && _appSettingsSnapshot.GetLegacyServerTimelineAction() == LegacyServerTimelineAction.Delete)
			{
				await remote.DeleteTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false);
				remoteState = null;
			}

			// This branch runs both when the remote had no state and right after the deletion
			// above; the master takes the local key, name and schema type, and the replication
			// flag is true only for Replication servers.
			if (remoteState == null)
			{
				remoteState = await remote.CreateTimelineMasterAsync(localState.TimelineKey, localState.TimelineName, localState.SchemaType,
					(_server.ServerType == SettingsServerType.Replication), false, cancellationToken).ConfigureAwait(false);
			}

			return new TimelineSynchronizationStates(localState, remoteState);
		}

		/// <summary>
		/// Recreates the remote master from states.Local for a TimelineSynchronizationException,
		/// which requires Local to be non-null, and passes true as the fifth argument where
		/// initialization passes false. Reports RemoteTimelineNotFoundException as handled without
		/// doing anything, and returns false for every other exception.
		/// </summary>
		public async Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, TimelineSynchronizationStates states, CancellationToken cancellationToken)
		{
			if (exception is TimelineSynchronizationException)
			{
				var localTimeline = states.Local;
				await remote.CreateTimelineMasterAsync(localTimeline.TimelineKey, localTimeline.TimelineName, localTimeline.SchemaType,
					(_server.ServerType == SettingsServerType.Replication), true, cancellationToken).ConfigureAwait(false);

				return true;
			}

			if (exception is RemoteTimelineNotFoundException)
			{
				return true;
			}

			return false;
		}
	}
}
