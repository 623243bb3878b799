/*
 * Supplies SQL text for a change-log entity reference count table: selecting and deleting by the
 * given entity id parameter names, inserting, updating, and a table creation script.
 */
using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace Shared.Storage.Databases.Sql.Timelines.Indexes
{
    public interface ISqlChangeLogEntityReferenceCountIndexDatabaseProvider
    {
        string GetEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);
        string CreateEntitySql(string tableName);
        string UpdateEntitySql(string tableName);
        string DeleteEntitiesSql(string tableName, IEnumerable<string> entityIdParameters);
        string CreateIndexTableSqlScript();
    }
}
