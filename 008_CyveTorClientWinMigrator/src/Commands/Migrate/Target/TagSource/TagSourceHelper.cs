/*
 * Converts tag source records read from a source database into target documents for migration.
 * CreateTagSourceInstanceDocuments reads every tag source and passes each through a
 * provider-specific migration step chosen by its ServiceProviderId. It drops any record that step
 * turns into null, and pairs each remaining result with its DocumentId.
 * CreateTagSourceInstanceCacheDocuments needs a map from source instance ids to target ids, and
 * uses it to turn cached tag combinations into lists keyed by the target id.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Shared.Json;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Source.TagSource;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource.FreshBooks;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource.ServerTags;
using Newtonsoft.Json;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public static class TagSourceHelper
    {
        public static Tuple<int, TagSourceInstanceDocument>[] CreateTagSourceInstanceDocuments(
            SourceDatabaseReader sourceDatabaseReader,
            MigrationInfo migrationInfo,
            CancellationToken cancellationToken)
        {
            // The chain is lazy, so reading, migrating and converting all happen only when ToArray
            // enumerates it, once per call.
            return sourceDatabaseReader.GetTagSources(cancellationToken)
                .MigrateTagSources(sourceDatabaseReader, migrationInfo, cancellationToken)
                .Select(d => new Tuple<int, TagSourceInstanceDocument>(d.DocumentId, CreateTagSourceInstanceDocument(d)))
                .ToArray();
        }

        public static TagCombinationListDto[] CreateTagSourceInstanceCacheDocuments(
            SourceDatabaseReader sourceDatabaseReader,
            Dictionary<int, int> migratedTagSourceInstanceIdMap,
            CancellationToken cancellationToken)
        {
            // The cache is read into an array once, so each map entry searches memory instead of
            // enumerating the reader again; if two cache entries share an id, the first wins.
            SourceTagSourceInstanceCacheDocument[] cacheDocuments =
                sourceDatabaseReader.EnumerateTagSourceInstanceCache(cancellationToken).ToArray();

            // Map entries with no matching cache yield null and are filtered out; for example, map
            // {5→12, 7→13} with cache only for 5 gives one list with id 12.
            return migratedTagSourceInstanceIdMap.Select(kvp =>
            {
                SourceTagSourceInstanceCacheDocument cache =
                    cacheDocuments.FirstOrDefault(cb => cb.TagSourceInstanceId == kvp.Key);

                return CreateTagCombinations(cache, kvp.Value);
            })
                .Where(t => t != null)
                .ToArray();
        }

        private static IEnumerable<SourceTagSourceInstanceDocument> MigrateTagSources(
            this IEnumerable<SourceTagSourceInstanceDocument> documents,
            SourceDatabaseReader sourceDatabaseReader,
            MigrationInfo migrationInfo,
            CancellationToken cancellationToken)
        {
            foreach (SourceTagSourceInstanceDocument document in documents)
            {
                SourceTagSourceInstanceDocument migratedDocument;

                // The match on the provider string is case-sensitive, and any other provider
                // passes through unchanged.
                switch (document.ServiceProviderId)
                {
                    case "serverTags":
                        migratedDocument = ServerTagsHelper.MigrateDocument(document, migrationInfo);
                        break;

                    case "freshBooks":
                        migratedDocument = FreshBooksHelper.MigrateDocument(document, sourceDatabaseReader, cancellationToken);
                        break;

                    default:
                        migratedDocument = document;
                        break;
                }

                // A helper that returns null removes that tag source from the migration.
                if (migratedDocument != null)
                {
                    yield return migratedDocument;
                }
            }
        }

        private static TagSourceInstanceDocument CreateTagSourceInstanceDocument(
            SourceTagSourceInstanceDocument sourceDocument)
        {
            return new TagSourceInstanceDocument
            {
                ServiceProviderId = sourceDocument.ServiceProviderId,
                Name = sourceDocument.Name,
                StartingTags = sourceDocument.StartingTags,
                IsApprovedTagSource = sourceDocument.IsApprovedTagSource,
                Settings = JsonConvert.DeserializeObject<ExpandoObject>(sourceDocument.SerializedSettings ?? string.Empty,
                    JsonSettings.Default)
            };
        }

        private static TagCombinationListDto CreateTagCombinations(
            SourceTagSourceInstanceCacheDocument cacheDocument,
            int tagSourceInstanceId)
        {
            // This is the instance with no cache entry, which the caller filters out.
            if (cacheDocument == null)
            {
                return null;
            }

            // The list takes the target id, copies each cached entry's tags and notes, and keeps
            // the source timestamp.
            return new TagCombinationListDto
            {
                TagCombinationListId = tagSourceInstanceId,
                TagCombinations = cacheDocument.Tags.Select(t => new TagCombinationDto(t.Tags, t.Notes)).ToArray(),
                CacheTimestamp = cacheDocument.Timestamp
            };
        }
    }
}
