/*
 * Writes migrated settings and tag data from the source database reader into the target stores.
 * Update loads the stored dynamic settings, passes that one variable by ref through four loaders
 * in turn, and writes it back once. Recent searches and QuickBooks settings are mapped from the
 * source reader and saved only when the mapper returns a non-null result. Tag sources are saved in
 * two passes: first the instance documents, building a key-to-id map from what each save returns,
 * then the cache documents created with that map.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Encryption;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting;
using MigratorConsoleWriter = CyveTor.Client.Win.Migrator.Infrastructure.ConsoleWriting.MigratorConsoleWriter;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public partial class MigrateStartupService : IStartupService
    {
        private async Task Update(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{GetType()}.{nameof(Update)}"))
            {
                MigratorConsoleWriter.Write(new ConsoleEntry.Info("Updating"));
                // Starts from the stored settings, so the instance name written before stays.
                var dynamicSettings = await settingsDatabase.GetAsync(cancellationToken).ConfigureAwait(false);
                // Each loader takes the settings by ref, so whatever one changes or reassigns is
                // what the next loader sees and what UpdateAsync finally writes.
                SetPrimaryServerSettings(migrationInfo, ref dynamicSettings, cancellationToken);
                LoadTagShortcuts(ref dynamicSettings, cancellationToken);
                LoadPinnedTags(ref dynamicSettings, cancellationToken);
                LoadLastSequenceNumber(ref dynamicSettings, cancellationToken);
                // This is the only write in this method, so if any loader above throws, none of
                // their changes are stored.
                await settingsDatabase.UpdateAsync(dynamicSettings, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task SaveRecentSearchesAsync(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{GetType()}.{nameof(SaveRecentSearchesAsync)}"))
            {
                MigratorConsoleWriter.Write(new ConsoleEntry.Info("Saving recent searches"));
                var recentSearches = RecentSearchMapper.MapRecentSearches(sourceDatabaseReader, migrationInfo, cancellationToken);
                // A null result means there is nothing to save, and the store is left untouched.
                if (recentSearches != null)
                    await recentSearchesDatabase.SaveAsync(recentSearches, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task SaveQuickBooksSettings(CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{GetType()}.{nameof(SaveQuickBooksSettings)}"))
            {
                MigratorConsoleWriter.Write(new ConsoleEntry.Info("Saving QuickBooks settings"));
                var quickBooksSettings = QuickBooksSettingsMapper.MapQuickBooksSettings(sourceDatabaseReader, cancellationToken);
                // Same rule as for recent searches: a null mapping skips the save.
                if (quickBooksSettings != null)
                    await quickBooksSettingsDatabase.SaveAsync(quickBooksSettings, cancellationToken).ConfigureAwait(false);
            }
        }

        private async Task SaveTagSources(MigrationInfo migrationInfo, CancellationToken cancellationToken)
        {
            using (Profiler.Task($"{GetType()}.{nameof(SaveTagSources)}"))
            {
                MigratorConsoleWriter.Write(new ConsoleEntry.Info("Saving tag sources"));
                var tagSourceInstanceDocuments = TagSourceHelper.CreateTagSourceInstanceDocuments(sourceDatabaseReader, migrationInfo, cancellationToken);
                // Maps each pair's Item1 to the TagSourceInstanceId on the document returned by
                // SaveAsync; a repeated Item1 makes Add throw and ends this step.
                var tagSourceInstanceIds = new Dictionary<int, int>();
                foreach (var tagSourceInstanceDocument_ in tagSourceInstanceDocuments)
                {
                    int key = tagSourceInstanceDocument_.Item1;
                    TagSourceInstanceDocument value = tagSourceInstanceDocument_.Item2;
                    // Saves are awaited one at a time, and the id is read from the returned
                    // document rather than from the one passed in.
                    TagSourceInstanceDocument tagSourceInstanceDocument = await tagSourceInstanceDatabase.SaveAsync(value, cancellationToken).ConfigureAwait(false);
                    tagSourceInstanceIds.Add(key, tagSourceInstanceDocument.TagSourceInstanceId);
                }
                // Must run after the loop, because the cache documents are built from the
                // completed id map.
                var tagSourceInstanceCacheDocuments = TagSourceHelper.CreateTagSourceInstanceCacheDocuments(sourceDatabaseReader, tagSourceInstanceIds, cancellationToken);
                foreach (var tagSourceInstanceCacheDocument_ in tagSourceInstanceCacheDocuments)
                    await tagCombinationListDatabase.SaveTagCombinationListAsync(tagSourceInstanceCacheDocument_, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
