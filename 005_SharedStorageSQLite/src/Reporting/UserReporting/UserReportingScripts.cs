/*
 * Holds the user reporting schema script, read once through ResourceHelper.
 */
using Shared.Sp;

namespace Shared.Storage.SQLite.Reporting.UserReporting
{
    public static class UserReportingScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.UserReporting.Scripts.V1_0_0_0.sql");
    }
}
