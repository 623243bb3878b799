/*
 * Copies the identifying fields of a SystemEnvironment into a read-only view for the diagnostics
 * report: environment id, device system name, device name, application and application version.
 */
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportEnvironment
    {
        DiagnosticsReportEnvironment(SystemEnvironment systemEnvironment)
        {
            EnvironmentId = systemEnvironment.EnvironmentId;
            DeviceSystemName = systemEnvironment.DeviceSystemName;
            DeviceName = systemEnvironment.DeviceName;
            Application = systemEnvironment.Application;
            ApplicationVersion = systemEnvironment.ApplicationVersion;
        }

        public string EnvironmentId { get; }
        public string DeviceSystemName { get; }
        public string DeviceName { get; }
        public string Application { get; }
        public string ApplicationVersion { get; }

        public static DiagnosticsReportEnvironment Create(SystemEnvironment systemEnvironment)
        {
            // ReferenceEquals checks for null without calling any overloaded == operator on
            // SystemEnvironment. A null input returns null instead of a view, so the constructor
            // never sees null.
            return ReferenceEquals(systemEnvironment, null) ? null : new DiagnosticsReportEnvironment(systemEnvironment);
        }
    }
}
