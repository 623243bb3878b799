using System;
using CyveTor.Storage;

namespace Shared.Storage.DatabaseVersioning
{
    /// <summary>
    /// Which application last used a database, and at which schema version.
    /// </summary>
    public class DatabaseLastUseRow
    {
        public DatabaseLastUseRow(string databaseName, DatabaseLastUseDetails details, RandomSequence timestamp, DateTime updatedUtcTime)
        {
            DatabaseName = databaseName;
            Details = details;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string DatabaseName { get; }
        public DatabaseLastUseDetails Details { get; }
        public RandomSequence Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }
    }
}
