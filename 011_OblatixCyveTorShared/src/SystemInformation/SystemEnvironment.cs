using Oblatix.CyveTor.Shared.DeviceInformation;

namespace Oblatix.CyveTor.Shared.SystemInformation
{
    /// <summary>
    /// Where a change was made: the device's environment id and what ran there.
    /// </summary>
    public class SystemEnvironment
    {
        public string EnvironmentId { get; set; }
        public string Application { get; set; }
        public string ApplicationVersion { get; set; }
        public string DeviceName { get; set; }
        public string DeviceSystemName { get; set; }
        public string OperatingSystemName { get; set; }

        public static SystemEnvironment CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
        {
            return new SystemEnvironment
            {
                EnvironmentId = deviceInfo?.EnvironmentId,
                Application = systemInfo?.ApplicationName,
                ApplicationVersion = systemInfo?.ApplicationVersion?.ToString(),
                DeviceName = deviceInfo?.DeviceName ?? systemInfo?.DeviceSystemName,
                DeviceSystemName = systemInfo?.DeviceSystemName,
                OperatingSystemName = systemInfo?.OperatingSystem
            };
        }
    }
}
