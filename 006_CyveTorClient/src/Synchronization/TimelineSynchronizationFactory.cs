using System;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Storage.Synchronization;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Shared.Storage.Timelines.Caching;

namespace CyveTor.Client.Synchronization
{
    /// <summary>
    /// Builds the local and remote side and the state handler for one server timeline.
    /// </summary>
    public class TimelineSynchronizationFactory
    {
        private readonly Func<ILocalTimelineSynchronizationDatabase> _createLocal;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly ServerHttpHeaders _serverHttpHeaders;
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly GlobalAppSettings _appSettings;

        public TimelineSynchronizationFactory(
            Func<ILocalTimelineSynchronizationDatabase> createLocal,
            ServerHttpClientFactory serverHttpClientFactory,
            ServerHttpHeaders serverHttpHeaders,
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            GlobalAppSettings appSettings)
        {
            _createLocal = createLocal;
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverHttpHeaders = serverHttpHeaders;
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _appSettings = appSettings;
        }

        public ILocalTimelineSynchronizationDatabase CreateLocal(SettingsServerTimeline timeline)
        {
            return _createLocal();
        }

        public IRemoteTimelineSynchronizationDatabase CreateRemote(SettingsServer server, SettingsServerTimeline timeline)
        {
            return new WebRemoteTimelineSynchronizationDatabase(_serverHttpClientFactory, server.Url, server.GetCredentials(), _serverHttpHeaders.GetDefaultRequestHeaders());
        }

        public ITimelineSynchronizationStateHandler CreateHandler(SettingsServer server, SettingsServerTimeline timeline)
        {
            return new DeviceTimelineSynchronizationStateHandler(_timelineCache, _deviceInfoReader, _appSettings.GetSnapshot(), server, timeline);
        }
    }
}
