using System.Collections.Generic;
using System.Threading;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace CyveTor.Client.ServerCommunication
{
    /// <summary>
    /// Names of the headers the server reports itself in, and the headers every client request
    /// carries: the client and the device environment it runs in, which becomes the home of the
    /// timelines it publishes.
    /// </summary>
    public class ServerHttpHeaders
    {
        public const string ServerVersion = "X-CyveTor-ServerVersion";
        public const string ServerEnvironmentId = "X-CyveTor-ServerEnvironmentId";
        public const string EnvironmentId = "X-CyveTor-EnvironmentId";
        public const string DeviceName = "X-CyveTor-DeviceName";

        private readonly IDeviceInfoReader _deviceInfoReader;

        public ServerHttpHeaders(IDeviceInfoReader deviceInfoReader)
        {
            _deviceInfoReader = deviceInfoReader;
        }

        public KeyValuePair<string, string>[] GetDefaultRequestHeaders()
        {
            var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _deviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result);
            return new[]
            {
                new KeyValuePair<string, string>("User-Agent", "CyveTor.Client/" + typeof(ServerHttpHeaders).Assembly.GetName().Version),
                new KeyValuePair<string, string>(EnvironmentId, environment.EnvironmentId),
                new KeyValuePair<string, string>(DeviceName, environment.DeviceName)
            };
        }
    }
}
