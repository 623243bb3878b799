/*
 * Plain data holder for a report user, such as a timeline's owner.
 */
using System;

namespace Shared.Storage.Reporting.CommonQueries
{
    public class CommonReportUser
    {
        public Int32 UserId { get; set; }

        public String DisplayName { get; set; }

        public String Username { get; set; }
    }
}
