/*
 * Saves migrated recent searches to a document database. The constructor registers the
 * RecentSearches type with a default configuration, so that registration is done before SaveAsync
 * creates each new document.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch
{
    public class RecentSearchesDatabase
    {
        private readonly DocumentDatabase _documentDatabase;

        public RecentSearchesDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;
            _documentDatabase.Configure<RecentSearches>(
                DocumentConfiguration.Create<RecentSearches>());
        }

        public async Task SaveAsync(RecentSearches recentSearches, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) lets the continuation run without returning to the caller's
            // synchronization context.
            await _documentDatabase.CreateAsync(recentSearches, cancellationToken).ConfigureAwait(false);
        }
    }
}
