/*
 * Supplies the connection string and table-level SQLite statements for change-log index tables.
 * Their names come from SqlChangeLogIndexTableNameGenerator, per change-log key and index name.
 * The connection string is read once, at construction, from app settings under "ChangeLogIndex".
 */
using System;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines.Indexes;

namespace Shared.Storage.SQLite.Timelines.ChangeLogs.Indexes
{
	public class SQLiteChangeLogIndexDatabaseProvider : ISqlChangeLogIndexDatabaseProvider
	{

		public string ConnectionString { get; private set; }

		public SQLiteChangeLogIndexDatabaseProvider(Oblatix.CyveTor.Shared.IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("ChangeLogIndex", DatabaseTypes.Other, "CyveTorCore.db", null);
		}

		public string GetChangeLogIndexTableName(string changeLogKey, string indexName)
		{
			return SqlChangeLogIndexTableNameGenerator.GetChangeLogIndexTableName(changeLogKey, indexName);
		}

		public string ChangeLogIndexRowsExistSql(string changeLogKey, string indexName)
		{
			return string.Format("select 1 from {0} limit 1", GetChangeLogIndexTableName(changeLogKey, indexName));
		}

		public string GetChangeLogIndexTablesSql()
		{
			// In LIKE an underscore matches any one character, so each "_" in the prefix is
			// escaped with a backslash, the declared escape character; a prefix "A_B" gives the
			// pattern 'A\_B%'.
			return string.Format("select name from sqlite_master where type='table' AND name like '{0}%' escape '\\'",
				SqlChangeLogIndexTableNameGenerator.TableNamePrefix.Replace("_", "\\_"));
		}

		public string DeleteTableSql(string tableName)
		{
			return "drop table if exists " + tableName;
		}

	}
}
