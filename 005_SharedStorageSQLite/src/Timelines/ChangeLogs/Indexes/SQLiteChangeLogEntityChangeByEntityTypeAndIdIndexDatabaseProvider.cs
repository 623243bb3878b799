/*
 * Builds SQLite statements for an index of entities by type and id. It keeps each entity's latest
 * change sequence and change type, plus a base state set when the row is created.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
	public class SQLiteChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider : ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider
	{

		public string GetEntitiesSql(string tableName)
		{
			return string.Format(
				"select EntityId, CurrentChangeSequence, CurrentChangeType, BaseState from {0} where EntityType = @EntityType and EntityId >= @FromEntityId order by EntityId limit @MaxCount",
				tableName);
		}

		/// <summary>
		/// Names are joined without adding "@", so callers supply them already prefixed.
		/// </summary>
		public string GetEntityIdsSql(string tableName, IEnumerable<string> entityIdParameters)
		{
			return string.Format("select EntityId from {0} where EntityId in ({1})",
				tableName, string.Join(",", entityIdParameters));
		}

		public string CreateEntitySql(string tableName)
		{
			return string.Format(
				"insert into {0}(EntityId, EntityType, CurrentChangeSequence, CurrentChangeType, BaseState) values(@EntityId, @EntityType, @CurrentChangeSequence, @CurrentChangeType, @BaseState)",
				tableName);
		}

		/// <summary>
		/// Changes only the sequence and change type; EntityType and BaseState keep their inserted
		/// values.
		/// </summary>
		public string UpdateEntitySql(string tableName)
		{
			return string.Format(
				"update {0} set CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeType = @CurrentChangeType where EntityId = @EntityId ",
				tableName);
		}

		public string CreateIndexTableSqlScript()
		{
			return ChangeLogDbScripts.CreateEntityChangeByEntityTypeAndIdIndexTable;
		}

	}
}
