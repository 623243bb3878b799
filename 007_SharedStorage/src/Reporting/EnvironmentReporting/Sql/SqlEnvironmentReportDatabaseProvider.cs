/*
 * Builds the SQL text for reading, updating and deleting rows of an environment report table,
 * whose name is fixed from a prefix given at construction. Each method only returns a statement
 * string, so callers must bind values to the @-named parameters it contains.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
    public class SqlEnvironmentReportDatabaseProvider : ISqlEnvironmentReportDatabaseProvider
    {
        public SqlEnvironmentReportDatabaseProvider(string tablePrefix)
        {
            // The table name is resolved once here and reused by every statement below.
            this.EnvironmentTable = EnvironmentReportTables.EnvironmentTable(tablePrefix);
        }

        public DbTable EnvironmentTable { get; private set; }

        public string GetAllEnvironmentsSql()
        {
            return
                "select EnvironmentId, DeviceDisplayName, DeviceName, DeviceSystemName, DeviceAddress, OperatingSystem, " +
                "DotNet, Application, UpdatedUtcTime, Timestamp, Other " +
                string.Format("from {0} ", this.EnvironmentTable.Name);
        }

        public string UpdateEnvironmentSql()
        {
            // Overwrites every listed column of the row matching @EnvironmentId, so callers must
            // supply all eleven parameters.
            return string.Format("update {0} set ", this.EnvironmentTable.Name) +
                   "DeviceDisplayName = @DeviceDisplayName, DeviceName = @DeviceName, DeviceSystemName = @DeviceSystemName, " +
                   "DeviceAddress = @DeviceAddress, OperatingSystem = @OperatingSystem, DotNet = @DotNet, Application = @Application, " +
                   "UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where EnvironmentId = @EnvironmentId";
        }

        public string DeleteEnvironmentsSql(IEnumerable<string> environmentIdParameters)
        {
            // Parameter names ["a", "b"] give "where EnvironmentId in (@a, @b)", and an empty
            // sequence gives "in ()".
            return string.Format("delete from {0} ", this.EnvironmentTable.Name) +
                   string.Format("where EnvironmentId in ({0})", string.Join(", ", environmentIdParameters.Select(p => "@" + p)));
        }

        public string DeleteAllEnvironmentsSql()
        {
            // Has no where clause, so it removes every row in the table.
            return string.Format("delete from {0}", this.EnvironmentTable.Name);
        }
    }
}
