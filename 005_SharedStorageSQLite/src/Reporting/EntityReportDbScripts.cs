using Shared.Sp;

namespace Shared.Storage.SQLite.Reporting
{
	public static class EntityReportDbScripts
	{

		public static readonly string V1_0_0_0;
        /// <summary>
        /// Drop script for the version 1 report tables, kept next to the version 2 script.
        /// </summary>
        public static readonly string V1_0_0_0_Drop;
        public static readonly string V2_0_0_0;

        /// <summary>
        /// Scripts are loaded once on first use.
        /// </summary>
        static EntityReportDbScripts()
        {
            V1_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0.sql");
            V1_0_0_0_Drop = ResourceHelper.GetStringResource("Reporting.Scripts.V1_0_0_0_Drop.sql");
            V2_0_0_0 = ResourceHelper.GetStringResource("Reporting.Scripts.V2_0_0_0.sql");
        }

	}
}
