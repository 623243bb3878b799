using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.DeviceInformation;

namespace CyveTor.Client.Storage.Synchronization.Screenshots
{
    /// <summary>
    /// Screenshots are published under this device's environment.
    /// </summary>
    public class DeviceScreenshotSynchronizationStateHandler
    {
        private readonly IDeviceInfoReader _deviceInfoReader;

        public DeviceScreenshotSynchronizationStateHandler(IDeviceInfoReader deviceInfoReader)
        {
            _deviceInfoReader = deviceInfoReader;
        }

        public async Task<string> GetEnvironmentIdAsync(CancellationToken cancellationToken)
        {
            return (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
        }
    }
}
