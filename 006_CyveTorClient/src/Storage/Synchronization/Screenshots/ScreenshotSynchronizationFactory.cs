using System;
using CyveTor.Client.ServerCommunication;
using CyveTor.Client.Synchronization;
using Oblatix.CyveTor.Shared.DeviceInformation;

namespace CyveTor.Client.Storage.Synchronization.Screenshots
{
    public class ScreenshotSynchronizationFactory
    {
        private readonly Func<ILocalScreenshotSynchronizationDatabase> _createLocal;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly ServerHttpHeaders _serverHttpHeaders;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public ScreenshotSynchronizationFactory(
            Func<ILocalScreenshotSynchronizationDatabase> createLocal,
            ServerHttpClientFactory serverHttpClientFactory,
            ServerHttpHeaders serverHttpHeaders,
            IDeviceInfoReader deviceInfoReader)
        {
            _createLocal = createLocal;
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverHttpHeaders = serverHttpHeaders;
            _deviceInfoReader = deviceInfoReader;
        }

        public ILocalScreenshotSynchronizationDatabase CreateLocal()
        {
            return _createLocal();
        }

        public IRemoteScreenshotSynchronizationDatabase CreateRemote(SettingsServer server)
        {
            return new WebRemoteScreenshotSynchronizationDatabase(_serverHttpClientFactory, server.Url, server.GetCredentials(), _serverHttpHeaders.GetDefaultRequestHeaders());
        }

        public DeviceScreenshotSynchronizationStateHandler CreateStateHandler()
        {
            return new DeviceScreenshotSynchronizationStateHandler(_deviceInfoReader);
        }
    }
}
