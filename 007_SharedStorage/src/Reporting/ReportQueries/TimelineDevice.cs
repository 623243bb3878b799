/*
 * Builds a device's timeline id by formatting a TeamMember made from the user id and device name,
 * and a display name "device (user)".
 */
using Shared.Storage.Teams;

namespace Shared.Storage.Reporting.ReportQueries
{
    public class TimelineDevice
    {
        public static string CreateId(string deviceName, int userId)
        {
            return new TeamMember(userId, deviceName).Format();
        }

        public static string CreateName(string deviceName, string username)
        {
            return string.Format("{0} ({1})", deviceName, username);
        }
    }
}
