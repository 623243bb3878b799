/*
 * Builds SQLite statements for an index that holds each entity id's latest change sequence and
 * change type, in a table named by the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
	public class SQLiteChangeLogEntityChangeByEntityIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider
	{

		public string GetEntriesSql(string tableName, IEnumerable<string> entityIdParameters)
		{
			return string.Format("select EntityId, CurrentChangeSequence, CurrentChangeType from {0} where EntityId in ({1}) ",
				tableName, string.Join(",", entityIdParameters));
		}

		/// <summary>
		/// insert or replace removes any row that would break a uniqueness constraint before
		/// inserting, so with EntityId unique one statement both creates and overwrites.
		/// </summary>
		public string CreateOrUpdateEntitySql(string tableName)
		{
			return string.Format(
				"insert or replace into {0}(EntityId, CurrentChangeSequence, CurrentChangeType) values(@EntityId, @CurrentChangeSequence, @CurrentChangeType)",
				tableName);
		}

		public string CreateIndexTableSqlScript()
		{
			return ChangeLogDbScripts.CreateEntityChangeByEntityIdIndexTable;
		}

	}
}
