namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// Setting keys the framework and the hosts share.
    /// </summary>
    public static partial class Tokens
    {
        public const string DataDir = "dataDir";
        public const string TempDir = "tempDir";
        public const string LogsDir = "logsDir";
        public const string DataFileName = "dataFileName";
        public const string DatabasePassword = "databasePassword";
        /// <summary>
        /// The connection string every database uses unless its own one is set.
        /// </summary>
        public const string ConnectionString = "currentTimelineConnectionString";
        public const string Databases = "databases";
    }
}
