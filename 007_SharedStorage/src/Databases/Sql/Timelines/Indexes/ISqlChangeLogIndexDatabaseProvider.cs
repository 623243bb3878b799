/*
 * Supplies the table names and SQL for change log index tables, one per change log key and index
 * name: listing all such tables, testing one for rows, and dropping one.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
	public interface ISqlChangeLogIndexDatabaseProvider {
		[NotNull]
		string ConnectionString { get; }
		[NotNull]
		string GetChangeLogIndexTableName([NotNull] string changeLogKey, [NotNull] string indexName);
		[NotNull]
		string ChangeLogIndexRowsExistSql([NotNull] string changeLogKey, [NotNull] string indexName);
		[NotNull]
		string GetChangeLogIndexTablesSql();
		[NotNull]
		string DeleteTableSql([NotNull] string tableName);
	}
}
