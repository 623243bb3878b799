using System;
using CyveTor.Storage;

namespace Shared.Storage.DatabaseVersioning
{
    /// <summary>
    /// A schema version a database was brought to, as kept in its registry.
    /// </summary>
    public class DatabaseVersionRow
    {
        public DatabaseVersionRow(string databaseName, Version version, string details, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            DatabaseName = databaseName;
            Version = version;
            Details = details;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string DatabaseName { get; }
        public Version Version { get; }
        public string Details { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }
    }
}
