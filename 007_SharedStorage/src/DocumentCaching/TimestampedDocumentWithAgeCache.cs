/*
 * Keeps one in-memory entry per document id and decides on each write whether an incoming document
 * replaces the cached one. Update and Delete both lock the dictionary so their check-then-change
 * steps cannot interleave, while the read methods go to the dictionary without that lock.
 * Replacement depends on comparing timestamp sequences or, when an age is passed, on the cached
 * entry's Age. While disabled, Update passes documents through without caching and every read or
 * delete behaves as if the cache were empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Helpers;
using CyveTor.Storage;

namespace Shared.Storage.DocumentCaching
{
    public class TimestampedDocumentWithAgeCache<TDocument>:ICacheThings where TDocument : class
    {
        /// <summary>
        /// Both delegates are applied to incoming documents on every Update, so they must work for
        /// any document passed in.
        /// </summary>
        private readonly Func<TDocument, string> _getId;
        private readonly Func<TDocument, RandomSequence> _getTimestamp;
        private readonly ConcurrentDictionary<string, TimestampedDocumentWithAgeCacheEntry<TDocument>> _cache = new ConcurrentDictionary<string, TimestampedDocumentWithAgeCacheEntry<TDocument>>();
        private bool _enabled=true;

        public TimestampedDocumentWithAgeCache(Func<TDocument, string> getId, Func<TDocument, RandomSequence> getTimestamp)
        {
            _getId = getId;
            _getTimestamp = getTimestamp;
        }

        /// <summary>
        /// Returns whichever document ends up cached for the id, which may be the older cached one
        /// rather than the argument when the incoming one is rejected.
        /// </summary>
        public TDocument Update(TDocument document,TimeSpan? documentAge)
        {
            if (!_enabled)
            {
                return document;
            }
            // The lock is shared with Delete so that a removal cannot run between the replace
            // decision and the write.
            lock (_cache)
            {
                return _cache
                    .AddOrUpdate(
                        _getId(document),
                        _ => CreateCacheEntry(document),
                        (_, cachedEntry) =>
                            ShouldUpdateCachedDocument(cachedEntry, _getTimestamp(document), documentAge)
                                ? CreateCacheEntry(document)
                                : cachedEntry)
                    .Document;
            }
        }

        public TDocument Delete(string documentId, TimeSpan? deleteAge)
        {
            if (!_enabled)
            {
                return null;
            }
            lock (_cache)
            {
                var removedEntry = _cache.GetValueOrDefault(documentId);
                if (removedEntry == null)
                {
                    return null;
                }
                // With no deleteAge the entry is always removed; with one it is removed only when
                // the entry is older than that age, otherwise it stays.
                if (deleteAge == null||(deleteAge!=null&&removedEntry.Age>deleteAge.Value))
                {

                    _cache.TryRemove(documentId, out removedEntry);
                }
                // An entry kept because of its age still returns its document, so a non-null
                // result does not mean the entry was removed; a failed TryRemove sets removedEntry
                // to null.
                return removedEntry == null ? null : removedEntry.Document;
            }
        }

        public IEnumerable<TDocument> GetAll()
        {
            return _enabled
                ? _cache.Values.Select(ce=>ce.Document)
                : Enumerable.Empty<TDocument>();
        }

        public TDocument Get(string documentId)
        {
            return _enabled
                ? _cache.GetValueOrDefault(documentId)?.Document
                : null;
        }
        
        public IEnumerable<TimestampedDocumentWithAgeCacheEntry<TDocument>> GetAllEntries()
        {
            return _enabled
                ? _cache.Values
                : Enumerable.Empty<TimestampedDocumentWithAgeCacheEntry<TDocument>>();
        }

        public TimestampedDocumentWithAgeCacheEntry<TDocument> GetEntry(string documentId)
        {
            return _enabled
                ? _cache.GetValueOrDefault(documentId)
                : null;
        }

        /// <summary>
        /// Equal timestamps never replace. Without an age, replacement needs a higher sequence:
        /// cached 5, incoming 7 replaces, incoming 3 keeps. With an age, only the cached entry's
        /// Age counts, so an older sequence can still replace.
        /// </summary>
        private bool ShouldUpdateCachedDocument(TimestampedDocumentWithAgeCacheEntry<TDocument> cacheEntry, RandomSequence documentTimestamp, TimeSpan? documentAge)
        {
            if (cacheEntry.DocumentTimestamp.Equals(documentTimestamp))
            {
                return false;
            }
            return documentAge==null
                ? (cacheEntry.DocumentTimestamp.Sequence<documentTimestamp.Sequence)
                : (documentAge !=null&&cacheEntry.Age>documentAge.Value);
        }

        private TimestampedDocumentWithAgeCacheEntry<TDocument> CreateCacheEntry(TDocument document)
        {
            return new TimestampedDocumentWithAgeCacheEntry<TDocument>(document, _getTimestamp(document));
        }

        /// <summary>
        /// Clears on both enable and disable, so turning the cache back on starts empty.
        /// </summary>
        public void EnableCache(bool enabled)
        {
            _enabled = enabled;
            _cache.Clear();
        }
    }
}
