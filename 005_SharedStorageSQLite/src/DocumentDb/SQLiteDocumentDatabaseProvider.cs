/*
 * Builds SQL text for one Document table that holds all document types, with rows kept apart by
 * DocumentType. Query, metadata, timestamp, count and delete statements share one WHERE clause
 * built from a DocumentQuery. The caller must bind the numbered parameters that the clause names,
 * in the same order as the query's lists.
 */
using System.Linq;
using System.Text;
using Shared.Storage.DocumentDb;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.SQLite.DocumentDb
{
    public class SQLiteDocumentDatabaseProvider: ISqlDocumentDatabaseProvider
    {
        public string QuerySql(DocumentQuery query)
        {
            return "select Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp, Content from Document where " + CreateSqlWhere(query);
        }

        public string QueryMetadataSql(DocumentQuery query)
        {
            return "select Id, Key, IndexValue, Owner, UpdatedUtcTime, Timestamp from Document where " + CreateSqlWhere(query);
        }

        public string QueryTimestampsSql(DocumentQuery query)
        {
            return "select Id, Timestamp from Document where " + CreateSqlWhere(query);
        }

        public string CountSql(DocumentQuery query)
        {
            return "select count(1) from Document where " + CreateSqlWhere(query);
        }

        public string CreateDocumentSql()
        {
            return "insert into Document (Id, Key, IndexValue, Owner, Timestamp, Content, DocumentType, UpdatedUtcTime) values (@Id, @Key, @IndexValue, @Owner, @Timestamp, @Content, @DocumentType, @UpdatedUtcTime)";
        }

        public string UpdateDocumentSql(bool key, bool timestamp)
        {
            return string.Format("update Document set {0}IndexValue = @IndexValue, Owner = @Owner, Timestamp = @NewTimestamp, ",
                                 key ? "Key = @Key, " : "") +
                   "Content = @Content, UpdatedUtcTime = @UpdatedUtcTime "  +
                   string.Format("where Id = @Id and DocumentType = @DocumentType {0} ",
                                 timestamp ? "and Timestamp = @Timestamp" : "");
        }

        /// <summary>
        /// Changes only Timestamp and UpdatedUtcTime, with the same optional Timestamp guard as
        /// UpdateDocumentSql.
        /// </summary>
        public string UpdateTimestampSql(bool timestamp)
        {
            return
                "update Document set Timestamp = @NewTimestamp, UpdatedUtcTime = @UpdatedUtcTime " +
                   string.Format("where Id = @Id and DocumentType = @DocumentType {0} ",
                                 timestamp ? "and Timestamp = @Timestamp" : "");
        }

        public string DeleteDocumentSql(DocumentQuery query)
        {
            return "delete from Document where " + CreateSqlWhere(query);
        }

        private string CreateSqlWhere(DocumentQuery query)
        {
            var sb = new StringBuilder();

            sb.Append("DocumentType = @DocumentType");
            if (query.Ids != null)
                sb.Append(string.Format(" and Id in ({0})", string.Join(",", query.Ids.Select((k, i) => string.Format("@Id{0}", i + 1)))));
            if (query.Keys != null)
                sb.Append(string.Format(" and [Key] in ({0})", string.Join(",", query.Keys.Select((k, i) => string.Format("@Key{0}", i + 1)))));
            if (query.Indexes != null)
                sb.Append(string.Format(" and IndexValue in ({0})", string.Join(",", query.Indexes.Select((k, i) => string.Format("@IndexValue{0}", i + 1)))));
            if (query.Owners != null)
                sb.Append(string.Format(" and Owner in ({0})", string.Join(",", query.Owners.Select((k, i) => string.Format("@Owner{0}", i + 1)))));
            // Only a non-null Timestamp adds this equality test.
            if (query.Timestamp != null)
                sb.Append(" and Timestamp = @Timestamp");

            return sb.ToString();
        }
    }
}
