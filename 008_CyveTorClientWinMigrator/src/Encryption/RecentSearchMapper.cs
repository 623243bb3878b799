/*
 * Builds the migrated RecentSearches from the source database's recent searches. Each search's
 * source timeline id is swapped for the target timeline key found in the map held by
 * MigrationInfo. Searches whose timeline has no mapping are dropped, and a missing source record
 * makes the method return null.
 */
using System.Linq;
using System.Threading;
using CyveTor.Client.Win.Migrator.Commands.Migrate;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using Oblatix.CyveTor.Shared.Helpers;

namespace Encryption
{
    internal class RecentSearchMapper
    {
        public static RecentSearches MapRecentSearches(
            SourceDatabaseReader sourceDatabaseReader, 
            MigrationInfo migrationInfo,
            CancellationToken cancellationToken)
        {
            SourceRecentSearches sourceRecentSearches = sourceDatabaseReader.GetRecentSearches(cancellationToken);           

            if (sourceRecentSearches == null)
            {
                return null;
            }

            var result = new RecentSearches(sourceRecentSearches.Searches.Select(
                    search =>
                    {
                        // GetValueOrDefault returns null for an unmapped id; for example, a search
                        // on timeline 7 with no entry for 7 becomes null and is filtered out
                        // below.
                        var timeline = migrationInfo.SourceTimelineIdToTargetTimelineMap.GetValueOrDefault(search.TimelineId);
                        if (timeline != null)
                        {                            
                            return new RecentSearch(
                                search.SearchText, 
                                timeline.TimelineKey);
                         }

                        return null;
                    })
                    .Where(recentSearch => recentSearch != null)
                    .ToArray());
            return result;
        }
    }
}
