namespace Oblatix.CyveTor.Shared.DeviceInformation
{
    /// <summary>
    /// This device as the storage knows it; EnvironmentId is its lasting id.
    /// </summary>
    public class DeviceInfo
    {
        public DeviceInfo(string environmentId, string deviceName)
        {
            EnvironmentId = environmentId;
            DeviceName = deviceName;
        }

        public string EnvironmentId { get; }
        public string DeviceName { get; }
    }
}
