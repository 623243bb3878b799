/*
 * Derives SQLite connection strings for the document database file from the global app settings
 * snapshot. The string without a password is computed once in the constructor and kept. The string
 * with a password is rebuilt on each call from the same arguments, with only the password
 * differing.
 */
using Oblatix.CyveTor.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.SQLite.DocumentDb
{
    /// <summary>
    /// Builds the connection string for the shared CyveTorCore.db document database.
    /// </summary>
    public class SQLiteDocumentDatabaseConnectionStringProvider : ISqlDocumentDatabaseConnectionStringProvider
    {
        /// <summary>
        /// Kept so ConnectionStringWithPassword can query the snapshot later; ConnectionString is
        /// not re-read from it.
        /// </summary>
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        public string ConnectionString { get;}

        public SQLiteDocumentDatabaseConnectionStringProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            _appSettingsSnapshot = appSettingsSnapshot;
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("Document", DatabaseTypes.Other, "CyveTorCore.db", null);
        }

        public string ConnectionStringWithPassword(string password)
        {
            return _appSettingsSnapshot.GetSQLiteConnectionString("Document",DatabaseTypes.Other, "CyveTorCore.db", password);
        }
    }
}
