/*
 * Produces SQL text for document operations: queries built from a DocumentQuery, and create,
 * update and timestamp update statements whose form depends on boolean flags.
 */
namespace Shared.Storage.DocumentDb.Sql {
	public interface ISqlDocumentDatabaseProvider {
		string QuerySql(DocumentQuery query);
		string QueryMetadataSql(DocumentQuery query);
		string QueryTimestampsSql(DocumentQuery query);
		string CountSql(DocumentQuery query);
		string CreateDocumentSql();
		string UpdateDocumentSql(bool key, bool timestamp);
		string UpdateTimestampSql(bool timestamp);
		string DeleteDocumentSql(DocumentQuery query);
	}
}
