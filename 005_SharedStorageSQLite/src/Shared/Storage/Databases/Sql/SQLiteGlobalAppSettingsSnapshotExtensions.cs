/*
 * Resolves the SQLite connection string for a named database from the application settings.
 */
using System.IO;
using Oblatix.CyveTor.Shared;
using Shared.Storage.SQLite;

namespace Shared.Storage.Databases.Sql
{
    public static class SQLiteGlobalAppSettingsSnapshotExtensions
    {
        /// <summary>
        /// An explicitly configured connection string is returned unchanged. Otherwise the password
        /// argument wins over the "password" setting, and the "name" setting wins over
        /// defaultDatabaseFileName. With neither setting nor password, the result points at the
        /// default file inside DataDir and has no CPassword.
        /// </summary>
        public static string GetSQLiteConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseName, string databaseType, string defaultDatabaseFileName = "CyveTorCore.db", string password = null)
        {
            var connectionString = appSettingsSnapshot.GetConnectionString(databaseName, databaseType);
            if (connectionString == null)
            {
                password = password ?? appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "password");
                
                var databaseFileName = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "name") ?? defaultDatabaseFileName;

                connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(appSettingsSnapshot.DataDir(), databaseFileName), password);
            }

            return connectionString;
        }
    }
}
