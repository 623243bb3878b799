/*
 * Loads the three document-database SQL scripts from string resources when the class is first
 * used; each field feeds the version updater for the matching version.
 */
using Shared.Sp;

namespace Shared.Storage.SQLite.DocumentDb
{
    public static class DocumentDbScripts
    {
        public static readonly string V1_0_0_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_0_0.sql");
        public static readonly string V1_0_2_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_2_0.sql");
        public static readonly string V1_0_4_0 = ResourceHelper.GetStringResource("DocumentDb.Scripts.V1_0_4_0.sql");
    }
}
