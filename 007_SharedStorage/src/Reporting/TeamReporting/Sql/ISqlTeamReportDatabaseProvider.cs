/*
 * Gives SQL text and table descriptions for teams and their members. Deletes by id take parameter
 * names, not values, and teams and members each have their own delete statements.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
    public interface ISqlTeamReportDatabaseProvider
    {
        DbTable TeamTable { get; }
        DbTable TeamMemberTable { get; }

        string GetAllTeamsSql();
        string GetAllTeamMembersSql();
        string UpdateTeamSql();

        string DeleteTeamsSql(
            IEnumerable<string> teamIdParameters);
        
        string DeleteTeamMembersSql(
            IEnumerable<string> teamIdParameters);
        
        string DeleteAllTeamsSql();

        string DeleteAllTeamMembersSql();
    }
}
