/*
 * Builds SQL for an entity key index kept in a named table: reading, creating and deleting
 * entries, plus a script that creates the table.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes {
    public interface ISqlChangeLogEntityKeyIndexDatabaseProvider {
        string GetSql([NotNull] string tableName);
        string CreateEntitySql([NotNull] string tableName);
        string DeleteEntitySql([NotNull] string tableName);
        string CreateIndexTableSqlScript();
    }
}
