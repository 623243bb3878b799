/*
 * Builds SQLite statements for an index that stores a reference count per entity id. Creating and
 * updating are separate statements, so the caller must know whether a row for the id already
 * exists.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
	public class SQLiteChangeLogEntityReferenceCountIndexDatabaseProvider : ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
	{

		public string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
		{
			return string.Format(
				"select EntityId, ReferenceCount from {0} where EntityId in ({1})", 
				tableName, string.Join(",", entityIdParameters.Select(p => "@" + p)));
		}

		public string CreateEntitySql(string tableName)
		{
			return string.Format(
				"insert into {0}(EntityId, ReferenceCount) values(@EntityId, @ReferenceCount)", 
				tableName);
		}

		public string UpdateEntitySql(string tableName)
		{
			return string.Format(
				"update {0} set ReferenceCount = @ReferenceCount where EntityId = @EntityId",
				tableName);
		}

		/// <summary>
		/// Uses the same "@" prefixing as GetEntitiesSql.
		/// </summary>
		public string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters)
		{
			return string.Format(
				"delete from {0} where EntityId in ({1})",
				tableName, string.Join(",", entityIdParameters.Select(p => "@" + p)));
		}

		public string CreateIndexTableSqlScript()
		{
			return ChangeLogDbScripts.CreateEntityReferenceCountIndexTable;
		}

	}
}
