namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    public class RecentSearches
    {
        public RecentSearches(RecentSearch[] searches)
        {
            Searches = searches;
        }

        public RecentSearch[] Searches { get; }
    }
}
