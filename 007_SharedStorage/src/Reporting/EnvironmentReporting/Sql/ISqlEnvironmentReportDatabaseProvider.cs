/*
 * SQL and a table description for report environments: read all, update, delete by id parameters,
 * and delete all.
 */
using System.Collections.Generic;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.EnvironmentReporting.Sql
{
	public interface ISqlEnvironmentReportDatabaseProvider
	{
		DbTable EnvironmentTable { get; }

		string GetAllEnvironmentsSql();
		string UpdateEnvironmentSql();
		string DeleteEnvironmentsSql(IEnumerable<string> environmentIdParameters);
		string DeleteAllEnvironmentsSql();
	}
}
