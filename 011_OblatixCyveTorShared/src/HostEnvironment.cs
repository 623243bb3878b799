namespace Oblatix.CyveTor.Shared
{
    public enum HostEnvironmentType
    {
        Application,
        ManagingProcess
    }

    /// <summary>
    /// What kind of process runs the code; a host sets it at its start.
    /// </summary>
    public static partial class HostEnvironment
    {
        public static HostEnvironmentType Type { get; set; } = HostEnvironmentType.Application;
    }
}
