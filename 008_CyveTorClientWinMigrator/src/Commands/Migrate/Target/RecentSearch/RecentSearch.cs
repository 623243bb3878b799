namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    /// <summary>
    /// A search text and the timeline it was made on.
    /// </summary>
    public class RecentSearch
    {
        public RecentSearch(string searchText, string timelineKey)
        {
            SearchText = searchText;
            TimelineKey = timelineKey;
        }

        public string SearchText { get; }

        public string TimelineKey { get; }
    }
}
