/*
 * Builds the table layouts for team reports. Each method joins a caller-supplied prefix to a fixed
 * base name and reuses one shared static column array, so a given prefix yields a matching pair of
 * Team and TeamMember tables.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Reporting.TeamReporting.Sql
{
	public static class TeamReportTables
	{
		#region Team
		private static readonly DbColumn[] TeamTableColumns =
		{
			DbColumn.Create<int>("TeamId"),
			DbColumn.Create<string>("Name"),
			DbColumn.Create<DateTime>("UpdatedUtcTime"),
			DbColumn.Create<string>("Timestamp"),
			DbColumn.Create<string>("Other")
		};

		public static DbTable TeamTable(string tablePrefix)
		{
			// For example, the prefix "Acme_" yields the table "Acme_Team".
			return DbTable.Create(string.Format("{0}Team", tablePrefix), TeamTableColumns);
		}
		#endregion

		#region TeamMember
		private static readonly DbColumn[] TeamMemberTableColumns =
		{
			DbColumn.Create<int>("TeamId"),
			DbColumn.Create<int>("UserId"),
			DbColumn.Create<string>("DeviceDisplayName"),
		};

		public static DbTable TeamMemberTable(string tablePrefix)
		{
			return DbTable.Create(string.Format("{0}TeamMember", tablePrefix), TeamMemberTableColumns);
		}
		#endregion
	}
}
