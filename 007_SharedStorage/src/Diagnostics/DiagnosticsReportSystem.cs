/*
 * Gathers host, application, operating system, device and process details into one read-only
 * snapshot. Each source argument may be null: the null-conditional reads leave the matching
 * properties null instead of throwing. The process part comes from
 * DiagnosticsReportProcess.Create, which gives null for a null or unreadable process. Unlike the
 * other snapshot types here, Create always builds an instance.
 */
using System.Diagnostics;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportSystem
    {
        private DiagnosticsReportSystem(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo, Process process, string dataLocation)
        {
            EnvironmentId = deviceInfo?.EnvironmentId;
            // The host environment type is kept as its ToString text, as are the version values
            // below, so the snapshot holds strings rather than live objects.
            HostEnvironmentType = hostEnvironmentType.ToString();
            ApplicationName = systemInfo?.ApplicationName;
            ApplicationVersion = systemInfo?.ApplicationVersion?.ToString();
            ApplicationLocation = systemInfo?.ApplicationLocation;
            DataLocation = dataLocation;
            ConfigurationArguments = systemInfo?.ConfigurationArguments;
            CommandLineArguments = systemInfo?.CommandLineArguments;
            OperatingSystem = systemInfo?.OperatingSystem;
            OperatingSystemVersion = systemInfo?.OperatingSystemVersion?.ToString();
            Platform = systemInfo?.Platform;
            // Each installed version goes through DotNetVersionFormatter.FormatDotNetVersion, and
            // ToArray runs the query at once, so the stored array is fixed when the snapshot is
            // built.
            InstalledDotNetVersions = systemInfo?.InstalledDotNetVersions?.Select(DotNetVersionFormatter.FormatDotNetVersion).ToArray();
            DeviceSystemName = systemInfo?.DeviceSystemName;
            // This is null when process is null or its properties cannot be read.
            Process = DiagnosticsReportProcess.Create(process);
        }

        public string EnvironmentId { get; }
        public string HostEnvironmentType { get; }
        public string ApplicationName { get; }
        public string ApplicationVersion { get; }
        public string ApplicationLocation { get; }
        public string DataLocation { get; }
        public string ConfigurationArguments { get; }
        public string[] CommandLineArguments { get; }
        public string OperatingSystem { get; }
        public string OperatingSystemVersion { get; }
        public string Platform { get; }
        public string[] InstalledDotNetVersions { get; }
        public string DeviceSystemName { get; }
        public DiagnosticsReportProcess Process { get; }

        public static DiagnosticsReportSystem Create(HostEnvironmentType hostEnvironmentType, SystemInfo systemInfo, DeviceInfo deviceInfo, Process process, string dataLocation)
        {
            return new DiagnosticsReportSystem(hostEnvironmentType, systemInfo, deviceInfo, process, dataLocation);
        }
    }
}
