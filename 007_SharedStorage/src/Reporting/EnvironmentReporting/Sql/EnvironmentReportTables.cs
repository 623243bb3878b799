/*
 * Defines the database table layout for environment reports, with one column per ReportEnvironment
 * property under the same name.
 */
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public static class EnvironmentReportTables
    {
        public static DbTable EnvironmentTable(string tablePrefix)
        {
            // The prefix is prepended with no separator, so prefix "App" yields a table named
            // "AppEnvironment".
            return DbTable.Create($"{tablePrefix}Environment", EnvironmentTableColumns);
        }

        /// <summary>
        /// Timestamp and Other are string columns, although the model types them as RandomSequence
        /// and a dictionary.
        /// </summary>
        private static readonly DbColumn[] EnvironmentTableColumns =
        {
            DbColumn.Create<string>("EnvironmentId"),
            DbColumn.Create<string>("DeviceDisplayName"),
            DbColumn.Create<string>("DeviceName"),
            DbColumn.Create<string>("DeviceSystemName"),
            DbColumn.Create<string>("DeviceAddress"),
            DbColumn.Create<string>("OperatingSystem"),
            DbColumn.Create<string>("DotNet"),
            DbColumn.Create<string>("Application"),
            DbColumn.Create<System.DateTime>("UpdatedUtcTime"),
            DbColumn.Create<string>("Timestamp"),
            DbColumn.Create<string>("Other")
        };
    }
}
