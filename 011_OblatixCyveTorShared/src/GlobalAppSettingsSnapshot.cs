using System;
using System.IO;

namespace Oblatix.CyveTor.Shared
{
    internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        private readonly DynamicSettings _settings;

        public GlobalAppSettingsSnapshot(DynamicSettings settings)
        {
            _settings = settings;
        }

        public object Get(string key)
        {
            return _settings.Get(key);
        }

        public T Get<T>(string key)
        {
            return _settings.Get<T>(key);
        }

        /// <summary>
        /// Defaults to the per-user application data folder, as the installer does; always a full
        /// path, so the paths built from it do not depend on the current folder.
        /// </summary>
        public string DataDir()
        {
            return Path.GetFullPath(_settings.Get<string>(Tokens.DataDir)
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oblatix", "CyveTor"));
        }

        public string TempDir()
        {
            return _settings.Get<string>(Tokens.TempDir) ?? Path.Combine(DataDir(), "Temp");
        }

        public string LogsDir()
        {
            return _settings.Get<string>(Tokens.LogsDir) ?? Path.Combine(DataDir(), "Logs");
        }

        public string GetConnectionString(string databaseName, string databaseType)
        {
            return GetDatabaseSetting(databaseName, databaseType, "connectionString")
                   ?? (databaseType == "Reporting" ? null : _settings.Get<string>(Tokens.ConnectionString));
        }

        public string GetDatabaseSetting(string databaseName, string databaseType, string key)
        {
            return _settings.Get<string>($"{Tokens.Databases}.{databaseName}.{databaseType}.{key}");
        }
    }
}
