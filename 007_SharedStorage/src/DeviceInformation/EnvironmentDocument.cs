/*
 * Holds an environment id and a timestamp, both kept as plain strings.
 */
namespace Shared.Storage.DeviceInformation
{
    class EnvironmentDocument
    {
        public string EnvironmentId { get; set; }
        public string Timestamp { get; set; }
    }
}
