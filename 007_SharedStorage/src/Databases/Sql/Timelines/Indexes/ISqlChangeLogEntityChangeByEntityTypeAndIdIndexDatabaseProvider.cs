/*
 * Builds SQL for a per-table index of entity changes by entity type and id: reading all entities
 * or those matching id parameters, creating and updating entries, and creating the table.
 */
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes {
    public interface ISqlChangeLogEntityChangeByEntityTypeAndIdIndexDatabaseProvider {
        string GetEntitiesSql([NotNull] string tableName);
        string GetEntityIdsSql([NotNull] string tableName, [NotNull] IEnumerable<string> entityIdParameters);
        string CreateEntitySql([NotNull] string tableName);
        string UpdateEntitySql([NotNull] string tableName);
        string CreateIndexTableSqlScript();
    }
}
