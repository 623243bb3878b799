/*
 * Supplies the connection string and SQLite statement texts for timelines. A ChangeLog table holds
 * a state and timestamp per key. Each change-log key also gets a change table mapping sequences to
 * content ids, a content table of byte blobs, and an entity source map. Per-key table names come
 * from SqlChangeLogTableNameGenerator. The methods only build strings and DbTable descriptors and
 * execute nothing; values travel as "@" parameters while table names are spliced into the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;

namespace Shared.Storage.SQLite.Timelines
{
	public class SQLiteTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
	{

		public string ConnectionString { get; private set; }

		/// <summary>
		/// Read once at construction from app settings under "Timeline"; the setter is private, so
		/// this instance keeps that value.
		/// </summary>
		public SQLiteTimelineDatabaseProvider(Oblatix.CyveTor.Shared.IGlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("Timeline", DatabaseTypes.Other, "CyveTorCore.db", null);
		}

		public string GetChangeLogTablesSql()
		{
			// Lists change-log tables by name prefix, escaping "_" so it is taken literally rather
			// than as LIKE's one-character wildcard.
			return string.Format("select name from sqlite_master where type='table' AND name like '{0}%' escape '\\'", SqlChangeLogTableNameGenerator.TableNamePrefix.Replace("_", "\\_"));
		}

		public string GetChangeRows(string changeLogKey)
		{
			// between is inclusive at both ends, so bounds 5 and 8 return the rows with
			// LastSequence 5 through 8, both included.
			return string.Format("select LastSequence, ContentId from {0} where LastSequence between @FromLastSequence and @ToLastSequence", GetChangeLogChangeTableName(changeLogKey));
		}

		public string GetContentSql(string changeLogKey)
		{
			return string.Format("select Content from {0} where ContentId = @ContentId", GetChangeLogContentTableName(changeLogKey));
		}

		public string ChangeRowsExistSql(string changeLogKey)
		{
			return string.Format("select 1 from {0} limit 1", GetChangeLogChangeTableName(changeLogKey));
		}

		public string ContentRowsExistSql(string changeLogKey)
		{
			return string.Format("select 1 from {0} limit 1", GetChangeLogContentTableName(changeLogKey));
		}

		public string CreateChangeLogSql()
		{
			return "insert into ChangeLog(ChangeLogKey, State, Timestamp) values (@ChangeLogKey, @State, @Timestamp)";
		}

		public string UpdateChangeLogSql()
		{
			// Optimistic check: the row changes only if its Timestamp still equals
			// @CurrentTimestamp; if another write moved it, no row matches and the statement
			// affects zero rows.
			return "update ChangeLog set State = @State, Timestamp = @Timestamp where ChangeLogkey = @ChangeLogKey and Timestamp = @CurrentTimestamp";
		}

		public string CreateChangeSql(string changeLogKey)
		{
			return string.Format("insert into {0} (LastSequence, ContentId) values(@LastSequence, @ContentId)", GetChangeLogChangeTableName(changeLogKey));
		}

		/// <summary>
		/// Column names and CLR types of the entity source map table, fed to DbTable.Create in
		/// EntitySourceMapTable.
		/// </summary>
		private static readonly DbColumn[] EntitySourceMapTableColumns = new[]
		{
			DbColumn.Create<int>("EntityTypeId"),
			DbColumn.Create<string>("EntitySourceId"),
			DbColumn.Create<int>("EntityId"),
			DbColumn.Create<int>("CurrentChangeSequence")
		};

		/// <summary>
		/// Columns of a content table, with Content held as bytes; used by ContentTable.
		/// </summary>
		private static readonly DbColumn[] ContentTableColumns = new[]
		{
			DbColumn.Create<int>("ContentId"),
			DbColumn.Create<byte[]>("Content")
		};

		public DbTable ContentTable(string changeLogKey)
		{
			return DbTable.Create(GetChangeLogContentTableName(changeLogKey), ContentTableColumns);
		}

		public string CreateChangeLogChangeTableSql(string changeLogKey)
		{
			// The script holds a {TableName} placeholder, and string.Replace swaps every
			// occurrence for the per-key change table name.
			return ChangeLogs.ChangeLogDbScripts.CreateChangeLogChangeTable.Replace("{TableName}", GetChangeLogChangeTableName(changeLogKey));
		}

		public string CreateChangeLogContentTableSql(string changeLogKey)
		{
			return ChangeLogs.ChangeLogDbScripts.CreateChangeLogContentTable.Replace("{TableName}", GetChangeLogContentTableName(changeLogKey));
		}

		public string CreateEntitySourceMapTableSql(string publicChangeLogKey)
		{
			return ChangeLogs.ChangeLogDbScripts.CreateEntitySourceMapTable.Replace("{TableName}", GetEntitySourceMapTableName(publicChangeLogKey));
		}

		public string DeleteChangesSql(string changeLogKey, IEnumerable<string> lastSequenceParameters)
		{
			return string.Format("delete from {0} where LastSequence in ({1})",
				this.GetChangeLogChangeTableName(changeLogKey),
				string.Join(",", lastSequenceParameters.Select(p => "@" + p)));
		}

		/// <summary>
		/// Empties the table but keeps it; DeleteTableSql removes the table itself.
		/// </summary>
		public string DeleteAllChangesSql(string changeLogKey)
		{
			return string.Format("delete from {0}", this.GetChangeLogChangeTableName(changeLogKey));
		}

		public string DeleteAllContentSql(string changeLogKey)
		{
			return string.Format("delete from {0}", this.GetChangeLogContentTableName(changeLogKey));
		}

		public string DeleteContentSql(string changeLogKey, IEnumerable<string> contentIdParameters)
		{
			return string.Format("delete from {0} where ContentId in ({1})",
				this.GetChangeLogContentTableName(changeLogKey),
				string.Join(",", contentIdParameters.Select(p => "@" + p)));
		}

		/// <summary>
		/// if exists makes dropping an absent table a no-op instead of an error.
		/// </summary>
		public string DeleteTableSql(string tableName)
		{
			return string.Format("drop table if exists {0}", tableName);
		}

		public string CopyTableDataSql(string srcTableName, string dstTableName)
		{
			// insert ... select * matches columns by position, so both tables need the same column
			// count and order.
			return string.Format("insert into {0} select * from {1}", dstTableName, srcTableName);
		}

		public string GetChangeLogChangeTableName(string changeLogKey)
		{
			return SqlChangeLogTableNameGenerator.GetChangeLogChangeTableName(changeLogKey);
		}

		public string GetChangeLogContentTableName(string changeLogKey)
		{
			return SqlChangeLogTableNameGenerator.GetChangeLogContentTableName(changeLogKey);
		}

		public string GetEntitySourceMapTableName(string changeLogKey)
		{
			return SqlChangeLogTableNameGenerator.GetEntitySourceMapTableName(changeLogKey);
		}

		public string GetEntitySourceMapChangeIdsSql(string publicChangeLogKey, IEnumerable<string> entitySourceIdParameters)
		{
			// The trailing space after @EntityTypeId separates the two pieces; ["a","b"] yields
			// "... where EntityTypeId = @EntityTypeId and EntitySourceId in (@a,@b)", with
			// @EntityTypeId bound alongside them.
			return "select EntitySourceId, CurrentChangeSequence from " +
			       string.Format("{0} where EntityTypeId = @EntityTypeId ", GetEntitySourceMapTableName(publicChangeLogKey)) +
				   string.Format("and EntitySourceId in ({0})", string.Join(",", entitySourceIdParameters.Select(p => "@" + p)));
		}

		public string GetEntitySourceMapSourceIdsSql(string publicChangeLogKey, IEnumerable<string> entityIdParameters)
		{
			// Reverse of GetEntitySourceMapChangeIdsSql: maps entity ids of one type to their
			// source ids, built the same way.
			return "select EntityId, EntitySourceId from " +
				   string.Format("{0} where EntityTypeId = @EntityTypeId ", GetEntitySourceMapTableName(publicChangeLogKey)) +
				   string.Format("and EntityId in ({0})", string.Join(",", entityIdParameters.Select(p => "@" + p)));
		}

		public DbTable EntitySourceMapTable(string publicChangeLogKey)
		{
			return DbTable.Create(GetEntitySourceMapTableName(publicChangeLogKey), EntitySourceMapTableColumns);
		}

		public string UpdateEntitySourceMapEntrySql(string publicChangeLogKey)
		{
			// Moves a source map row to a new sequence, matched by type id and source id; EntityId
			// is left unchanged.
			return string.Format("update {0} ", GetEntitySourceMapTableName(publicChangeLogKey)) +
				   "set CurrentChangeSequence = @CurrentChangeSequence where EntityTypeId = @EntityTypeId and EntitySourceId = @EntitySourceId";
		}
	}
}
