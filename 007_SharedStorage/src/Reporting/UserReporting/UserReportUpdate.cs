/*
 * Groups one batch of user report changes under a single timestamp: users to create, users to
 * update, and ids of users to delete.
 */
namespace Shared.Storage.Reporting.UserReporting
{
    using CyveTor.Storage;

    public class UserReportUpdate
    {
        /// <summary>
        /// The arrays are stored as references without copies or null checks, so later changes by
        /// the caller show through.
        /// </summary>
        public UserReportUpdate(RandomSequence timestamp,
            ReportUser[] createUsers,
            ReportUser[] updateUsers,
            int[] deleteUsers)
        {
            Timestamp = timestamp;
            CreateUsers = createUsers;
            UpdateUsers = updateUsers;
            DeleteUsers = deleteUsers;
        }

        public RandomSequence Timestamp { get; }

        public ReportUser[] CreateUsers { get; }
        public ReportUser[] UpdateUsers { get; }
        public int[] DeleteUsers { get; }
    }
}
