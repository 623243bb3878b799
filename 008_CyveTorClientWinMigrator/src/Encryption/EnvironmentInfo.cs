/*
 * Holds an environment id and its timestamp, both stored as strings.
 */
namespace Encryption
{
    internal class EnvironmentInfo
    {
        public string EnvironmentId { get; set; }

        public string Timestamp { get; set; }
    }
}
