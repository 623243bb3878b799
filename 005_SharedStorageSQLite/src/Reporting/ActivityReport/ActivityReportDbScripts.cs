/*
 * Holds the SQL script text for the activity report schema, one field per script. Each field is
 * filled once, when the class is first used, by asking ResourceHelper for the script under a
 * dotted resource name.
 */
using Shared.Sp;

namespace Shared.Storage.SQLite.Reporting.ActivityReport
{
    public static class ActivityReportDbScripts
    {
        /// <summary>
        /// These are static readonly initializers, so if any one lookup throws, the whole class
        /// fails to initialize and no script in it can be read.
        /// </summary>
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0.sql");
        public static readonly string V1_0_0_0_GroupReportDrop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_0_0_GroupReportDrop.sql");
        public static readonly string V1_0_1_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0.sql");
        public static readonly string V1_0_1_0_Drop = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V1_0_1_0_Drop.sql");
        public static readonly string V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_0_0_0.sql");
        public static readonly string V2_1_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_1_0_0.sql");
        public static readonly string V2_2_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_2_0_0.sql");
        public static readonly string V2_3_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_3_0_0.sql");
        public static readonly string V2_4_0_0 = ResourceHelper.GetStringResource("Reporting.ActivityReport.Scripts.V2_4_0_0.sql");
    }
}
