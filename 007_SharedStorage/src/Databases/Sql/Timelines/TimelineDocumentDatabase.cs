/*
 * Timeline-specific document database that passes its provider, document database and connection
 * string unchanged to DocumentDatabase, adding no behaviour.
 */
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Databases.Sql.Timelines
{
  public class TimelineDocumentDatabase : DocumentDatabase
  {
    #region Constructors

    public TimelineDocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase documentDatabase, string connectionString)
      : base(databaseProvider, documentDatabase, connectionString)
    {
    }

    #endregion

  }
}
