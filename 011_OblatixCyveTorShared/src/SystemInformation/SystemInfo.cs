using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Oblatix.CyveTor.Shared.SystemInformation
{
    /// <summary>
    /// Facts about the running application and machine, read once.
    /// </summary>
    public class SystemInfo
    {
        private static readonly Lazy<SystemInfo> _current = new Lazy<SystemInfo>(Create);

        public static SystemInfo Current => _current.Value;

        public string ApplicationName { get; private set; }
        public Version ApplicationVersion { get; private set; }
        public string ApplicationLocation { get; private set; }
        public string OperatingSystem { get; private set; }
        public Version OperatingSystemVersion { get; private set; }
        public string Platform { get; private set; }
        public Version[] InstalledDotNetVersions { get; private set; }
        public string[] CommandLineArguments { get; private set; }
        public string ConfigurationArguments { get; private set; }
        public string DeviceSystemName { get; private set; }

        private static SystemInfo Create()
        {
            var assembly = Assembly.GetEntryAssembly();
            var assemblyName = assembly?.GetName();
            return new SystemInfo
            {
                ApplicationName = assemblyName?.Name,
                ApplicationVersion = assemblyName?.Version,
                ApplicationLocation = AppContext.BaseDirectory,
                OperatingSystem = RuntimeInformation.OSDescription,
                OperatingSystemVersion = Environment.OSVersion.Version,
                Platform = RuntimeInformation.OSArchitecture.ToString(),
                InstalledDotNetVersions = new[] { Environment.Version },
                CommandLineArguments = Environment.GetCommandLineArgs().Skip(1).ToArray(),
                ConfigurationArguments = null,
                DeviceSystemName = Environment.MachineName
            };
        }
    }
}
