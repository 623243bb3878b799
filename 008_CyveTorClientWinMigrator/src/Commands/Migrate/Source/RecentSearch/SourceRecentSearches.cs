/*
 * Collection wrapper for SourceRecentSearch items; Searches stays null until it is assigned.
 */
using System.Collections.Generic;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source.RecentSearch
{
	public class SourceRecentSearches
	{
		public IEnumerable<SourceRecentSearch> Searches { get; set; }
	}
}
