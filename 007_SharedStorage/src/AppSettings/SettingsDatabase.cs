/*
 * Keeps application settings in a document database as one document per root settings key, with an
 * in-memory cache of those documents. GetAsync and UpdateAsync both hold the async lock, bring the
 * cache up to date by comparing stored timestamps, and build the returned DynamicSettings from
 * cached documents that have no owner. UpdateAsync compares the incoming settings with the
 * refreshed cache and applies deletes, creates and updates in one transaction. It changes the
 * cache only after the commit. The constructor registers the document mapping, so it must run
 * before any read or write.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;
using Shared.Storage.DocumentDb;
using Shared.Storage.AppSettings;

namespace Shared.Storage.AppSettings
{
    public class SettingsDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        /// <summary>
        /// Serializes GetAsync and UpdateAsync, so refreshing and changing the shared cache never
        /// interleave.
        /// </summary>
        private readonly AsyncLock _asyncLock = new AsyncLock();
        /// <summary>
        /// Keyed by document Id, which is the settings root key; refresh loads owned documents here
        /// too, but only unowned ones are returned.
        /// </summary>
        private readonly Dictionary<string, SettingsDocument> _documentCache = new Dictionary<string, SettingsDocument>();

        public SettingsDatabase(DocumentDatabase documentDatabase)
        {
            _documentDatabase = documentDatabase;

            _documentDatabase = documentDatabase;
            // The timestamp is registered as computed from the previous one through
            // RandomSequence, and the update callback copies database-assigned Id, time and
            // timestamp back onto the document, so documents returned by create and update carry
            // their new metadata into the cache.
            _documentDatabase.Configure<SettingsDocument>(DocumentConfiguration.Create<SettingsDocument>()
                .SetDocumentType("Settings")
                .SetId(d => d.Id, false)
                .DisableSequence()
                .SetOwner(d => d.OwnerId, false)
                .SetUpdatedUtcTime(d => d.UpdatedUtcTime, false)
                .SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetContent(d => d.Content)
                .SetUpdateDocumentMetadata((d, dm) =>
                {
                    d.Id = dm.Id;
                    d.UpdatedUtcTime = dm.UpdatedUtcTime;
                    d.Timestamp = dm.Timestamp;
                    return d;
                }));
        }

        public async Task<DynamicSettings> GetAsync(CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                await RefreshDocumentCacheAsync(cancellationToken).ConfigureAwait(false);
                return CreateDocumentSettingsFromCache();
            }
        }

        public async Task<DynamicSettings> UpdateAsync(DynamicSettings settings, CancellationToken cancellationToken)
        {
            using (await _asyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                // Serializing each root key to a string lets the diff below compare with stored
                // Content by plain string equality.
                var settingsContentByKey = settings.GetAllRootKeys().ToDictionary(k => k, k => DynamicSettingsSerializer.Serialize(settings.Get(k)));

                // The refresh runs after serialization but inside the lock, so the diff sees the
                // store as it is now.
                await RefreshDocumentCacheAsync(cancellationToken).ConfigureAwait(false);

                // Only unowned documents whose key is missing from the input are deleted; for
                // example, cached keys a and b (both unowned) against input a and c delete b.
                var settingsKeysToDelete = _documentCache
                    .Where(kv => kv.Value.OwnerId == null && !settingsContentByKey.ContainsKey(kv.Key))
                    .Select(kv => kv.Key)
                    .ToArray();

                // A key is updated when it exists in both and the serialized text differs; this
                // filter has no owner check.
                var settingsKeysToUpdate = _documentCache
                    .Where(kv => settingsContentByKey.ContainsKey(kv.Key) && settingsContentByKey[kv.Key] != kv.Value.Content)
                    .Select(kv => kv.Key)
                    .ToArray();

                var settingsKeysToCreate = settingsContentByKey.Keys
                    .Where(k => !_documentCache.ContainsKey(k))
                    .ToArray();

                // With nothing to change, no transaction is opened and the caller's own object is
                // returned rather than one rebuilt from the cache.
                if (!settingsKeysToDelete.Any() && !settingsKeysToUpdate.Any() && !settingsKeysToCreate.Any())
                {
                    return settings;
                }

                var createdOrUpdatedDocuments = new List<SettingsDocument>();
                using (var transaction = await _documentDatabase.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (settingsKeysToDelete.Any())
                    {
                        var deletedCount = await transaction.DeleteAsync<SettingsDocument>(DocumentQuery.All.WithIds(settingsKeysToDelete), cancellationToken).ConfigureAwait(false);
                        // A lower count means some documents had already gone; the exception
                        // leaves before commit and before the cache is touched.
                        if (deletedCount != settingsKeysToDelete.Length)
                        {
                            throw new DBConcurrencyException($"Invalid settings deleted count. Should be {settingsKeysToDelete.Length} but was {deletedCount}.");
                        }
                    }

                    // The cached Timestamp is passed along, so an update carries the version the
                    // diff was based on; new keys get null.
                    SettingsDocument InitDocument(string key) => new SettingsDocument
                    {
                        Id = key,
                        Content = settingsContentByKey[key],
                        Timestamp = _documentCache.GetValueOrDefault(key)?.Timestamp
                    };

                    foreach (var key in settingsKeysToCreate)
                    {
                        createdOrUpdatedDocuments.Add(await transaction.CreateAsync<SettingsDocument>(InitDocument(key), cancellationToken).ConfigureAwait(false));
                    }

                    foreach (var key in settingsKeysToUpdate)
                    {
                        createdOrUpdatedDocuments.Add(await transaction.UpdateAsync<SettingsDocument>(InitDocument(key), cancellationToken).ConfigureAwait(false));
                    }

                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // The cache is patched only after a successful commit, using the documents the
                // transaction returned.
                settingsKeysToDelete.Each(k => _documentCache.Remove(k));
                createdOrUpdatedDocuments.Each(d => _documentCache[d.Id] = d);

                return CreateDocumentSettingsFromCache();
            }
        }

        /// <summary>
        /// Reads only id/timestamp pairs for all documents, drops cached ids no longer stored, then
        /// reloads ids whose timestamp differs or that are not cached. It fetches them in batches
        /// of 100, so 250 changed ids take three reads of 100, 100 and 50.
        /// </summary>
        private async Task RefreshDocumentCacheAsync(CancellationToken cancellationToken)
        {
            var documentTimestampById = (await _documentDatabase.GetTimestampsAsync<SettingsDocument>(DocumentQuery.All, cancellationToken).ConfigureAwait(false))
                .ToDictionary(t => t.Id, t => t.Timestamp);

            // Keys are copied with ToArray so removing entries does not disturb the enumeration.
            _documentCache.Keys.ToArray()
                .Where(cachedId => !documentTimestampById.ContainsKey(cachedId))
                .Each(cachedId => _documentCache.Remove(cachedId));

            // An uncached id yields a null cached timestamp, so it is selected whenever its stored
            // timestamp is not null.
            var documentIdsToUpdate = documentTimestampById
                .Where(kv => kv.Value != _documentCache.GetValueOrDefault(kv.Key)?.Timestamp)
                .Select(kv => kv.Key)
                .ToArray();
            
            foreach (var documentIdBatch in documentIdsToUpdate.Batch(100))
            {
                var settingsDocuments = await _documentDatabase.GetAsync<SettingsDocument>(DocumentQuery.All.WithIds(documentIdBatch), cancellationToken).ConfigureAwait(false);

                // Each batch is cleared first, so an id deleted between the timestamp read and
                // this fetch does not stay cached.
                documentIdBatch.Each(id => _documentCache.Remove(id));
                settingsDocuments.Each(d => _documentCache[d.Id] = d);
            }
        }

        /// <summary>
        /// Each unowned document's content is deserialized to an object, and the resulting
        /// key-to-value map is serialized again into one DynamicSettings.
        /// </summary>
        private DynamicSettings CreateDocumentSettingsFromCache()
        {
            return new DynamicSettings(DynamicSettingsSerializer.Serialize(
                _documentCache
                    .Where(kv => kv.Value.OwnerId == null)
                    .ToDictionary(kv => kv.Key, kv => DynamicSettingsSerializer.Deserialize<object>(kv.Value.Content))));
        }
    }
}
