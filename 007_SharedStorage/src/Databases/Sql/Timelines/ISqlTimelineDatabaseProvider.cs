/*
 * Supplies the SQL text and table descriptions a timeline store needs, keyed by change log: each
 * change log key names its own change, content and entity-source-map tables, whose names the
 * Get...TableName methods return. Every method returns text or a DbTable description rather than
 * running anything, and the ConnectionString says where the statements run. Statements that filter
 * by many values take a list of parameter names to embed in the SQL, so the caller must bind its
 * values under those same names when executing.
 */
using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines {
    public interface ISqlTimelineDatabaseProvider {
        [NotNull]
        string ConnectionString { get; }

        string GetChangeLogTablesSql();

        string GetChangeRows([NotNull] string changeLogKey);

        string GetContentSql([NotNull] string changeLogKey);

        string ChangeRowsExistSql([NotNull] string changeLogKey);

        string ContentRowsExistSql([NotNull] string changeLogKey);

        string CreateChangeLogSql();

        string UpdateChangeLogSql();
        string CreateChangeSql([NotNull] string changeLogKey);
        /// <summary>
        /// Returns a DbTable, the type that IDatabaseTransaction.InsertRowsAsync takes, so content
        /// rows can be inserted in bulk.
        /// </summary>
        DbTable ContentTable([NotNull] string changeLogKey);
        string CreateChangeLogChangeTableSql([NotNull] string changeLogKey);
        string CreateChangeLogContentTableSql([NotNull] string changeLogKey);
        string CreateEntitySourceMapTableSql([NotNull] string publicChangeLogKey);

        string DeleteChangesSql([NotNull] string changeLogKey, [NotNull] IEnumerable<string> lastSequenceParameters);
        string DeleteAllChangesSql([NotNull] string changeLogKey);
        string DeleteAllContentSql([NotNull] string changeLogKey);
        string DeleteContentSql([NotNull] string changeLogKey, [NotNull] IEnumerable<string> contentIdParameters);
        string DeleteTableSql([NotNull] string changeLogKey);
        string GetChangeLogChangeTableName([NotNull] string changeLogKey);
        string GetChangeLogContentTableName([NotNull] string changeLogKey);
        string GetEntitySourceMapTableName([NotNull] string changeLogKey);

        string GetEntitySourceMapChangeIdsSql([NotNull] string publicChangeLogKey,
            [NotNull] IEnumerable<string> entitySourceIdParameters);

        string GetEntitySourceMapSourceIdsSql([NotNull] string publicChangeLogKey,
            [NotNull] IEnumerable<string> entityIdParameters);

        DbTable EntitySourceMapTable([NotNull] string publicChangeLogKey);
        string UpdateEntitySourceMapEntrySql([NotNull] string publicChangeLogKey);
    }
}
