/*
 * Gives SQL text and the table description for report users; deletes by id take parameter names,
 * not values.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.UserReporting.Sql
{
    public interface ISqlUserReportDatabaseProvider
    {
        DbTable UserTable { get; }

        string GetAllUsersSql();
        string UpdateUserSql();

        string DeleteUsersSql(
            IEnumerable<string> userIdParameters);
        
        string DeleteAllUsersSql();
    }
}
