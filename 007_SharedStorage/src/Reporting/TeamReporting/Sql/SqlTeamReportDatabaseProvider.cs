using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
    public class SqlTeamReportDatabaseProvider : ISqlTeamReportDatabaseProvider
    {
        public SqlTeamReportDatabaseProvider(string tablePrefix)
        {
            TeamTable = TeamReportTables.TeamTable(tablePrefix);
            TeamMemberTable = TeamReportTables.TeamMemberTable(tablePrefix);
        }

        public DbTable TeamTable { get; }

        public DbTable TeamMemberTable { get; }

        public string GetAllTeamsSql()
        {
            return $"select TeamId, Name, UpdatedUtcTime, Timestamp, Other from {TeamTable.Name}";
        }

        public string GetAllTeamMembersSql()
        {
            return $"select TeamId, UserId, DeviceDisplayName from {TeamMemberTable.Name}";
        }

        public string UpdateTeamSql()
        {
            return $"update {TeamTable.Name} set Name = @Name, UpdatedUtcTime = @UpdatedUtcTime, Timestamp = @Timestamp, Other = @Other where TeamId = @TeamId";
        }

        public string DeleteTeamsSql(IEnumerable<string> teamIdParameters)
        {
            return $"delete from {TeamTable.Name} where TeamId in ({string.Join(", ", teamIdParameters.Select(p => "@" + p))})";
        }

        public string DeleteTeamMembersSql(IEnumerable<string> teamIdParameters)
        {
            return $"delete from {TeamMemberTable.Name} where TeamId in ({string.Join(", ", teamIdParameters.Select(p => "@" + p))})";
        }

        public string DeleteAllTeamsSql()
        {
            return $"delete from {TeamTable.Name}";
        }

        public string DeleteAllTeamMembersSql()
        {
            return $"delete from {TeamMemberTable.Name}";
        }
    }
}
