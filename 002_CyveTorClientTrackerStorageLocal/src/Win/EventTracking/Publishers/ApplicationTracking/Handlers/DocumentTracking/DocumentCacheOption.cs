namespace CyveTor.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public enum DocumentCacheOption
    {
        /// <summary>
        /// The document is asked for on every application event.
        /// </summary>
        NoCache,

        /// <summary>
        /// The document found is kept until the window is activated again.
        /// </summary>
        CacheUntilWindowActivated
    }
}
