/*
 * Loads the SQL script that creates the Registry table from a string resource, once, when the
 * class is first used.
 */
using Shared.Sp;

namespace Shared.Storage.SQLite.DatabaseRegistry
{
    public static class DatabaseRegistryScripts
    {
        public static readonly string CreateDatabaseRegistry = ResourceHelper.GetStringResource("DatabaseRegistry.Scripts.CreateDatabaseRegistry.sql");
    }
}
