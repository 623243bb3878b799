using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using CyveTor.Storage;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.Reporting.CategoryReporting;
using Shared.Storage.Reporting.CategoryReporting.Sql;
using Shared.Storage.Reporting.EnvironmentReporting;
using Shared.Storage.Reporting.EnvironmentReporting.Sql;
using Shared.Storage.Reporting.TeamReporting;
using Shared.Storage.Reporting.TeamReporting.Sql;
using Shared.Storage.Teams;
using Shared.Storage.Reporting.UserReporting;
using Shared.Storage.Reporting.UserReporting.Sql;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
    /// <summary>
    /// Environments, users, teams and categories copied into the report database, each set under a
    /// report document whose timestamp guards updates and deletes.
    /// </summary>
    public partial class SqlActivityReportDatabase : IEnvironmentReportDatabase, IUserReportDatabase, ITeamReportDatabase, ICategoryReportDatabase
    {
        private const string EnvironmentReportName = "EnvironmentReport";
        private const string UserReportName = "UserReport";
        private const string TeamReportName = "TeamReport";
        private const string CategoryReportName = "CategoryReport";

        private void ConfigureEntityReports()
        {
            ConfigureEntityReport<EnvironmentReportDto>(EnvironmentReportName, r => r.ReportName, r => r.Timestamp, (r, dm) => { r.ReportName = dm.Id; r.Timestamp = dm.Timestamp; return r; });
            ConfigureEntityReport<UserReportDto>(UserReportName, r => r.ReportName, r => r.Timestamp, (r, dm) => { r.ReportName = dm.Id; r.Timestamp = dm.Timestamp; return r; });
            ConfigureEntityReport<TeamReportDto>(TeamReportName, r => r.ReportName, r => r.Timestamp, (r, dm) => { r.ReportName = dm.Id; r.Timestamp = dm.Timestamp; return r; });
            ConfigureEntityReport<CategoryReportDto>(CategoryReportName, r => r.ReportName, r => r.Timestamp, (r, dm) => { r.ReportName = dm.Id; r.Timestamp = dm.Timestamp; return r; });
        }

        private void ConfigureEntityReport<T>(string documentType, Expression<Func<T, object>> name, Expression<Func<T, object>> timestamp, Func<T, DocumentMetadata, T> updateMetadata)
        {
            var getTimestamp = timestamp.Compile();
            _documentDatabase.Configure(DocumentConfiguration.Create<T>()
                .SetDocumentType(documentType)
                .SetId(name)
                .DisableSequence()
                .SetComputedTimestamp(r => (string)getTimestamp(r), t => RandomSequence.Parse(t).Next().Format())
                .DoNotSerialize(timestamp)
                .SetUpdateDocumentMetadata(updateMetadata));
        }

        #region Environments

        Task<RandomSequence> IEnvironmentReportDatabase.GetReportTimestampAsync(CancellationToken cancellationToken) =>
            GetEntityReportTimestampAsync<EnvironmentReportDto>(EnvironmentReportName, r => r.Timestamp, cancellationToken);

        public Task<RandomSequence> UpdateReportAsync(EnvironmentReportUpdate reportUpdate, CancellationToken cancellationToken)
        {
            var table = _environmentDatabaseProvider.EnvironmentTable;
            Func<ReportEnvironment, DbRow> row = e => DbRow.Create(e.EnvironmentId, e.DeviceDisplayName, e.DeviceName, e.DeviceSystemName, e.DeviceAddress,
                e.OperatingSystem, e.DotNet, e.Application, e.UpdatedUtcTime, e.Timestamp?.Format(), SerializeOther(e.Other));
            return UpdateEntityReportAsync(EnvironmentReportName, reportUpdate.Timestamp, (n, t) => new EnvironmentReportDto { ReportName = n, Timestamp = t }, r => r.Timestamp,
                transaction => WriteRowsAsync(transaction, table, reportUpdate.CreateEnvironments?.Select(row), reportUpdate.UpdateEnvironments?.Select(row),
                    _environmentDatabaseProvider.UpdateEnvironmentSql(), _environmentDatabaseProvider.DeleteEnvironmentsSql, reportUpdate.DeleteEnvironments, cancellationToken),
                cancellationToken);
        }

        Task IEnvironmentReportDatabase.DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) =>
            DeleteEntityReportAsync<EnvironmentReportDto>(EnvironmentReportName, timestamp, new[] { _environmentDatabaseProvider.DeleteAllEnvironmentsSql() }, cancellationToken);

        public Task<ReportEnvironment[]> GetEnvironmentsAsync(CancellationToken cancellationToken) =>
            ReadRowsAsync(_environmentDatabaseProvider.GetAllEnvironmentsSql(), r => new ReportEnvironment
            {
                EnvironmentId = r[0].AsString(), DeviceDisplayName = r[1].AsString(), DeviceName = r[2].AsString(), DeviceSystemName = r[3].AsString(),
                DeviceAddress = r[4].AsString(), OperatingSystem = r[5].AsString(), DotNet = r[6].AsString(), Application = r[7].AsString(),
                UpdatedUtcTime = r[8].AsDateTime(), Timestamp = RandomSequence.Parse(r[9].AsString()), Other = DeserializeValues(r[10])
            }, cancellationToken);

        #endregion

        #region Users

        Task<RandomSequence> IUserReportDatabase.GetReportTimestampAsync(CancellationToken cancellationToken) =>
            GetEntityReportTimestampAsync<UserReportDto>(UserReportName, r => r.Timestamp, cancellationToken);

        public Task<RandomSequence> UpdateReportAsync(UserReportUpdate reportUpdate, CancellationToken cancellationToken)
        {
            Func<ReportUser, DbRow> row = u => DbRow.Create(u.UserId, u.UserKey, u.Username, u.DisplayName, u.Name, u.UpdatedUtcTime, u.Timestamp?.Format(), SerializeOther(u.Other));
            return UpdateEntityReportAsync(UserReportName, reportUpdate.Timestamp, (n, t) => new UserReportDto { ReportName = n, Timestamp = t }, r => r.Timestamp,
                transaction => WriteRowsAsync(transaction, _userDatabaseProvider.UserTable, reportUpdate.CreateUsers?.Select(row), reportUpdate.UpdateUsers?.Select(row),
                    _userDatabaseProvider.UpdateUserSql(), _userDatabaseProvider.DeleteUsersSql, reportUpdate.DeleteUsers?.Cast<object>(), cancellationToken),
                cancellationToken);
        }

        Task IUserReportDatabase.DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) =>
            DeleteEntityReportAsync<UserReportDto>(UserReportName, timestamp, new[] { _userDatabaseProvider.DeleteAllUsersSql() }, cancellationToken);

        public Task<ReportUser[]> GetUsersAsync(CancellationToken cancellationToken) =>
            ReadRowsAsync(_userDatabaseProvider.GetAllUsersSql(), r => new ReportUser
            {
                UserId = r[0].AsInt32(), UserKey = r[1].AsString(), Username = r[2].AsString(), DisplayName = r[3].AsString(), Name = r[4].AsString(),
                UpdatedUtcTime = r[5].AsDateTime(), Timestamp = RandomSequence.Parse(r[6].AsString()), Other = DeserializeValues(r[7])
            }, cancellationToken);

        #endregion

        #region Teams

        Task<RandomSequence> ITeamReportDatabase.GetReportTimestampAsync(CancellationToken cancellationToken) =>
            GetEntityReportTimestampAsync<TeamReportDto>(TeamReportName, r => r.Timestamp, cancellationToken);

        /// <summary>
        /// A written team's members are replaced as a whole.
        /// </summary>
        public Task<RandomSequence> UpdateReportAsync(TeamReportUpdate reportUpdate, CancellationToken cancellationToken)
        {
            Func<ReportTeam, DbRow> row = t => DbRow.Create(t.TeamId, t.Name, t.UpdatedUtcTime, t.Timestamp?.Format(), SerializeOther(t.Other));
            var writtenTeams = (reportUpdate.CreateTeams ?? new ReportTeam[0]).Concat(reportUpdate.UpdateTeams ?? new ReportTeam[0]).ToArray();
            return UpdateEntityReportAsync(TeamReportName, reportUpdate.Timestamp, (n, t) => new TeamReportDto { ReportName = n, Timestamp = t }, r => r.Timestamp,
                async transaction =>
                {
                    var teamIds = writtenTeams.Select(t => (object)t.TeamId).Concat(reportUpdate.DeleteTeams?.Cast<object>() ?? new object[0]).ToArray();
                    await WriteRowsAsync(transaction, _teamDatabaseProvider.TeamMemberTable, null, null, null, _teamDatabaseProvider.DeleteTeamMembersSql, teamIds, cancellationToken).ConfigureAwait(false);
                    await WriteRowsAsync(transaction, _teamDatabaseProvider.TeamTable, reportUpdate.CreateTeams?.Select(row), reportUpdate.UpdateTeams?.Select(row),
                        _teamDatabaseProvider.UpdateTeamSql(), _teamDatabaseProvider.DeleteTeamsSql, reportUpdate.DeleteTeams?.Cast<object>(), cancellationToken).ConfigureAwait(false);
                    await WriteRowsAsync(transaction, _teamDatabaseProvider.TeamMemberTable,
                        writtenTeams.SelectMany(t => (t.Members ?? new TeamMember[0]).Select(m => DbRow.Create(t.TeamId, m.UserId, m.DeviceName))), null, null, null, null, cancellationToken).ConfigureAwait(false);
                },
                cancellationToken);
        }

        Task ITeamReportDatabase.DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) =>
            DeleteEntityReportAsync<TeamReportDto>(TeamReportName, timestamp, new[] { _teamDatabaseProvider.DeleteAllTeamMembersSql(), _teamDatabaseProvider.DeleteAllTeamsSql() }, cancellationToken);

        public async Task<ReportTeam[]> GetTeamsAsync(CancellationToken cancellationToken)
        {
            var members = (await ReadRowsAsync(_teamDatabaseProvider.GetAllTeamMembersSql(), r => new { TeamId = r[0].AsInt32(), Member = new TeamMember(r[1].AsInt32(), r[2].AsString()) }, cancellationToken).ConfigureAwait(false))
                .ToLookup(m => m.TeamId, m => m.Member);
            return await ReadRowsAsync(_teamDatabaseProvider.GetAllTeamsSql(), r => new ReportTeam
            {
                TeamId = r[0].AsInt32(), Name = r[1].AsString(), Members = members[r[0].AsInt32()].ToArray(),
                UpdatedUtcTime = r[2].AsDateTime(), Timestamp = RandomSequence.Parse(r[3].AsString()), Other = DeserializeValues(r[4])
            }, cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region Categories

        Task<RandomSequence> ICategoryReportDatabase.GetReportTimestampAsync(CancellationToken cancellationToken) =>
            GetEntityReportTimestampAsync<CategoryReportDto>(CategoryReportName, r => r.Timestamp, cancellationToken);

        public Task<RandomSequence> UpdateReportAsync(CategoryReportUpdate reportUpdate, CancellationToken cancellationToken)
        {
            Func<ReportCategory, DbRow> categoryRow = c => DbRow.Create(c.CategoryId, c.Name, c.UpdatedUtcTime, c.Timestamp?.Format(), SerializeOther(c.Other));
            Func<ReportCategoryGroup, DbRow> groupRow = g => DbRow.Create(g.CategoryGroupId, g.ReportGroupType, g.KeyHash, g.SchemaName, g.Key, g.CategoryId, g.UpdatedUtcTime, g.Timestamp?.Format(), SerializeOther(g.Other));
            return UpdateEntityReportAsync(CategoryReportName, reportUpdate.Timestamp, (n, t) => new CategoryReportDto { ReportName = n, Timestamp = t }, r => r.Timestamp,
                async transaction =>
                {
                    await WriteRowsAsync(transaction, _categoryDatabaseProvider.CategoryTable, reportUpdate.CreateCategories?.Select(categoryRow), reportUpdate.UpdateCategories?.Select(categoryRow),
                        _categoryDatabaseProvider.UpdateCategorySql(), _categoryDatabaseProvider.DeleteCategoriesSql, reportUpdate.DeleteCategories?.Cast<object>(), cancellationToken).ConfigureAwait(false);
                    await WriteRowsAsync(transaction, _categoryDatabaseProvider.CategoryGroupTable, reportUpdate.CreateCategoryGroups?.Select(groupRow), reportUpdate.UpdateCategoryGroups?.Select(groupRow),
                        _categoryDatabaseProvider.UpdateCategoryGroupSql(), _categoryDatabaseProvider.DeleteCategoryGroupsSql, reportUpdate.DeleteCategoryGroups, cancellationToken).ConfigureAwait(false);
                },
                cancellationToken);
        }

        Task ICategoryReportDatabase.DeleteReportAsync(RandomSequence timestamp, CancellationToken cancellationToken) =>
            DeleteEntityReportAsync<CategoryReportDto>(CategoryReportName, timestamp, new[] { _categoryDatabaseProvider.DeleteAllCategoryGroupsSql(), _categoryDatabaseProvider.DeleteAllCategoriesSql() }, cancellationToken);

        public Task<ReportCategory[]> GetCategoriesAsync(CancellationToken cancellationToken) =>
            ReadRowsAsync(_categoryDatabaseProvider.GetAllCategoriesSql(), r => new ReportCategory
            {
                CategoryId = r[0].AsInt32(), Name = r[1].AsString(), UpdatedUtcTime = r[2].AsDateTime(), Timestamp = RandomSequence.Parse(r[3].AsString()), Other = DeserializeValues(r[4])
            }, cancellationToken);

        public Task<ReportCategoryGroup[]> GetCategoryGroupsAsync(CancellationToken cancellationToken) =>
            ReadRowsAsync(_categoryDatabaseProvider.GetAllCategoryGroupsSql(), r => new ReportCategoryGroup
            {
                CategoryGroupId = r[0].AsString(), ReportGroupType = r[1].AsByte(), KeyHash = r[2].AsString(), SchemaName = r[3].AsString(), Key = r[4].AsString(),
                CategoryId = r[5].AsInt32(), UpdatedUtcTime = r[6].AsDateTime(), Timestamp = RandomSequence.Parse(r[7].AsString()), Other = DeserializeValues(r[8])
            }, cancellationToken);

        #endregion

        #region Shared

        private async Task<RandomSequence> GetEntityReportTimestampAsync<T>(string reportName, Func<T, string> getTimestamp, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                var reports = await _documentDatabase.GetAsync<T>(connection, DocumentQuery.All.WithIds(reportName), cancellationToken).ConfigureAwait(false);
                return RandomSequence.Parse(reports.Select(getTimestamp).FirstOrDefault());
            }
        }

        /// <summary>
        /// The timestamp is the one the caller read (null before the first update); a report changed
        /// since then throws DBConcurrencyException and nothing is written.
        /// </summary>
        private async Task<RandomSequence> UpdateEntityReportAsync<T>(string reportName, RandomSequence timestamp, Func<string, string, T> createDocument, Func<T, string> getTimestamp,
            Func<IDatabaseTransaction, Task> writeRows, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var document = createDocument(reportName, timestamp?.Format());
                var exists = (await _documentDatabase.GetMetadataAsync<T>(transaction, DocumentQuery.All.WithIds(reportName), cancellationToken).ConfigureAwait(false)).Any();
                document = exists
                    ? await _documentDatabase.UpdateAsync(transaction, document, cancellationToken).ConfigureAwait(false)
                    : await _documentDatabase.CreateAsync(transaction, document, cancellationToken).ConfigureAwait(false);
                await writeRows(transaction).ConfigureAwait(false);
                transaction.Commit();
                return RandomSequence.Parse(getTimestamp(document));
            }
        }

        /// <summary>
        /// Nothing is deleted when the report has changed since the timestamp was read.
        /// </summary>
        private async Task DeleteEntityReportAsync<T>(string reportName, RandomSequence timestamp, string[] deleteAllSqls, CancellationToken cancellationToken)
        {
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                if (await _documentDatabase.DeleteAsync<T>(transaction, DocumentQuery.All.WithIds(reportName).WithTimestamp(timestamp.Format()), cancellationToken).ConfigureAwait(false) != 1)
                    return;
                foreach (var sql in deleteAllSqls)
                    await transaction.ExecuteNonQueryAsync(sql, cancellationToken).ConfigureAwait(false);
                transaction.Commit();
            }
        }

        private static async Task WriteRowsAsync(IDatabaseTransaction transaction, DbTable table, IEnumerable<DbRow> createRows, IEnumerable<DbRow> updateRows, string updateSql,
            Func<IEnumerable<string>, string> deleteSql, IEnumerable<object> deleteIds, CancellationToken cancellationToken)
        {
            var rows = createRows?.ToArray() ?? new DbRow[0];
            if (rows.Length > 0)
                await transaction.InsertRowsAsync(table, rows, cancellationToken).ConfigureAwait(false);
            foreach (var row in updateRows ?? new DbRow[0])
                await transaction.ExecuteNonQueryAsync(updateSql, table.Columns.Select((c, i) => new DbQueryParameter(c.Name, row[i], c.Type)).ToArray(), cancellationToken).ConfigureAwait(false);
            foreach (var batch in (deleteIds ?? new object[0]).Batch(100))
                await transaction.ExecuteNonQueryAsync(deleteSql(batch.Select((id, i) => "Id" + i)), batch.Select((id, i) => DbQueryParameter.Create("Id" + i, id)).ToArray(), cancellationToken).ConfigureAwait(false);
        }

        private async Task<T[]> ReadRowsAsync<T>(string sql, Func<object[], T> read, CancellationToken cancellationToken)
        {
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                return connection.EnumerateValues(sql).Select(read).ToArray();
            }
        }

        private static Dictionary<string, string> DeserializeValues(object value)
        {
            var text = value as string;
            return string.IsNullOrEmpty(text) ? null : JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
        }

        #endregion
    }
}
