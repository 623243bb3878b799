/*
 * Builds SQL for an entity reference index kept in a named table: reading ids, creating and
 * deleting entries, plus a table creation script.
 */
namespace Shared.Storage.Databases.Sql.Timelines.Indexes {
    public interface ISqlChangeLogEntityReferenceIndexDatabaseProvider {
        string GetEntityIdSql([NotNull] string tableName);
        string CreateEntitySql([NotNull] string tableName);
        string DeleteEntitySql([NotNull] string tableName);
        string CreateIndexTableSqlScript();
    }
}
