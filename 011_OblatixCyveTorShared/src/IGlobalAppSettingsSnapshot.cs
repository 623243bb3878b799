namespace Oblatix.CyveTor.Shared
{
    public interface IGlobalAppSettingsSnapshot
    {
        object Get(string key);
        T Get<T>(string key);
        string DataDir();
        string TempDir();
        string LogsDir();

        /// <summary>
        /// The database's own connection string, else the shared one; null when neither is set.
        /// </summary>
        string GetConnectionString(string databaseName, string databaseType);

        string GetDatabaseSetting(string databaseName, string databaseType, string key);
    }
}
