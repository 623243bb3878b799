/*
 * Builds SQLite statements for an index that finds an entity's id and change sequence from its
 * type and key hash. It supports inserts, single deletes by type and hash, and bulk pruning by
 * sequence.
 */
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
	public class SQLiteChangeLogEntityKeyIndexDatabaseProvider : ISqlChangeLogEntityKeyIndexDatabaseProvider
	{

		public string GetSql(string tableName)
		{
			return string.Format(
				"select CurrentChangeSequence, EntityId from {0} where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash", 
				tableName);
		}

		public string CreateEntitySql(string tableName)
		{
			return string.Format(
				"insert into {0}(EntityType, EntityKeyHash, CurrentChangeSequence, EntityId) values(@EntityType, @EntityKeyHash, @CurrentChangeSequence, @EntityId)",
				tableName);
		}

		public string DeleteEntitySql(string tableName)
		{
			return string.Format(
				"delete from {0} where EntityType = @EntityType and EntityKeyHash = @EntityKeyHash",
				tableName);
		}

		public string DeleteEntitiesSql(string tableName)
		{
			return string.Format(
				"delete from {0} where CurrentChangeSequence <= @ToChangeSequence",
				tableName);
		}

		public string CreateIndexTableSqlScript()
		{
			return ChangeLogDbScripts.CreateEntityKeyIndexTable;
		}

	}
}
