using System;
using System.Linq;
using CyveTor.Storage;
using Newtonsoft.Json;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.Databases;

namespace Shared.Storage.DatabaseVersioning
{
    /// <summary>
    /// Keeps version history and last use in the registry: one entry per version reached under
    /// "Database/{name}/Version/", and "Database/{name}/LastUse".
    /// </summary>
    public class DatabaseVersionTable
    {
        private static string VersionKeyStart(string databaseName) => $"Database/{databaseName}/Version/";
        private static string LastUseKey(string databaseName) => $"Database/{databaseName}/LastUse";

        /// <summary>
        /// Null when no version was set yet.
        /// </summary>
        public DatabaseVersionRow GetLatestVersion(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName)
        {
            var keyStart = VersionKeyStart(databaseName);
            return registryTable.GetByKeyStart(queryable, keyStart)
                                .Select(e => new DatabaseVersionRow(databaseName, Version.Parse(e.Key.Substring(keyStart.Length)), e.Value, e.Timestamp, e.UpdatedUtcTime))
                                .OrderByDescending(r => r.Version)
                                .FirstOrDefault();
        }

        public DatabaseVersionRow SetVersion(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, Version version, string details, RandomSequence currentTimestamp)
        {
            var key = VersionKeyStart(databaseName) + version;
            var entry = currentTimestamp == null
                ? registryTable.CreateAsync(queryable, key, details).Result
                : registryTable.UpdateAsync(queryable, key, details, currentTimestamp).Result;
            return new DatabaseVersionRow(databaseName, version, entry.Value, entry.Timestamp, entry.UpdatedUtcTime);
        }

        public DatabaseLastUseRow GetLastUse(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName)
        {
            var entry = registryTable.GetByKey(queryable, LastUseKey(databaseName));
            return entry == null
                ? null
                : new DatabaseLastUseRow(databaseName, JsonConvert.DeserializeObject<DatabaseLastUseDetails>(entry.Value), entry.Timestamp, entry.UpdatedUtcTime);
        }

        public DatabaseLastUseRow SetLastUse(IDatabaseQueryable queryable, DatabaseRegistryTable registryTable, string databaseName, DatabaseLastUseDetails details)
        {
            var key = LastUseKey(databaseName);
            var value = JsonConvert.SerializeObject(details);
            var current = registryTable.GetByKey(queryable, key);
            var entry = current == null
                ? registryTable.CreateAsync(queryable, key, value).Result
                : registryTable.UpdateAsync(queryable, key, value, current.Timestamp).Result;
            return new DatabaseLastUseRow(databaseName, details, entry.Timestamp, entry.UpdatedUtcTime);
        }
    }
}
