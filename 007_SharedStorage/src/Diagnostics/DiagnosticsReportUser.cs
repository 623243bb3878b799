/*
 * Copies a ServerUser's id, type, username, name, active status and update time into a read-only
 * snapshot. Create returns null for a null user.
 */
using Shared.Storage.Users;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportUser
    {
        private DiagnosticsReportUser(ServerUser user)
        {
            UserId = user.UserId;
            UserType = user.UserType;
            Username = user.Username;
            Name = user.Name;
            ActiveStatus = user.ActiveStatus;
            UpdatedUtcTime = user.UpdatedUtcTime;
        }

        public int UserId { get; }
        public string UserType { get; }
        public string Username { get; }
        public string Name { get; }
        /// <summary>
        /// This is nullable, so an absent status stays null rather than turning into a default
        /// number.
        /// </summary>
        public int? ActiveStatus { get; }
        public System.DateTime UpdatedUtcTime { get; }

        public static DiagnosticsReportUser Create(ServerUser user)
        {
            return user == null ? null : new DiagnosticsReportUser(user);
        }
    }
}
