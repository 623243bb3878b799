/*
 * Builds SQL for a per-table index of entity changes by entity id: reading entries, creating or
 * updating one, and creating the index table.
 */
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes {
    public interface ISqlChangeLogEntityChangeByEntityIdIndexDatabaseProvider {
        /// <summary>
        /// The id parameter list may be null here.
        /// </summary>
        string GetEntriesSql([NotNull] string tableName, [CanBeNull] IEnumerable<string> entityIdParameters);
        string CreateOrUpdateEntitySql([NotNull] string tableName);
        string CreateIndexTableSqlScript();
    }
}
