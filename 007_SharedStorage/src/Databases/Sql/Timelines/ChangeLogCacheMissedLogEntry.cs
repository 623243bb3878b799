/*
 * Records a cache miss for a change log key. It keeps the cached and actual timestamps as strings.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogCacheMissedLogEntry
    {
        public ChangeLogCacheMissedLogEntry(string changeLogKey, string cachedTimestamp, string actualTimestamp)
        {
            ChangeLogKey = changeLogKey;
            CachedTimestamp = cachedTimestamp;
            ActualTimestamp = actualTimestamp;

            // Captures the call stack when the entry is built, so it shows which code path made
            // it.
            StackTrace = System.Environment.StackTrace;
        }

        public string ChangeLogKey { get; set; }

        public string CachedTimestamp { get; set; }

        public string ActualTimestamp { get; set; }

        public string StackTrace { get; set; }
    }
}
