/*
 * Supplies the SQLite SQL text for a key/value Registry table: creating it, checking that it
 * exists, inserting, reading by key or by key pattern, updating and deleting. Update and delete
 * match both the key and @CurrentTimestamp, so a caller holding a stale timestamp changes no row.
 */
using Shared.Storage.DatabaseRegistry;

namespace Shared.Storage.SQLite.DatabaseRegistry
{
    public class SQLiteDatabaseRegistryTableProvider :IDatabaseRegistryTableProvider
    {
        public string CreateScript()
        {
            return DatabaseRegistryScripts.CreateDatabaseRegistry;
        }

        public string TableExistsSql()
        {
            // Returns a row only when a table named Registry is listed in the SQLite catalog; an
            // empty result means the table is absent.
            return "select 1 from sqlite_master where type='table' AND name='Registry'";
        }

        public string CreateSql()
        {
            return
                "insert into Registry(RegistryKey, Value, Timestamp, UpdatedUtcTime) values(@RegistryKey, @Value, @Timestamp, @UpdatedUtcTime)";
        }

        public string UpdateSql()
        {
            return "update Registry set Value = @Value, Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string DeleteSql()
        {
            return "delete from Registry where RegistryKey = @RegistryKey and Timestamp = @CurrentTimestamp";
        }

        public string GetByKeySql()
        {
            return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey = @RegistryKey";
        }

        public string GetByKeyStartSql()
        {
            // The key is matched with LIKE, so a prefix search works only if the value bound to
            // @RegistryKeyStart carries a % wildcard; without one it matches equal keys only,
            // ignoring ASCII case as SQLite's LIKE does by default.
            return "select RegistryKey, Value, Timestamp, UpdatedUtcTime from Registry where RegistryKey like @RegistryKeyStart";
        }
    }
}
