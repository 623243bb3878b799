using System;
using System.Diagnostics;
using CyveTor.Storage;

namespace Shared.Storage.DocumentCaching
{
    /// <summary>
    /// One cached document with its timestamp; Age is the time since the entry was cached.
    /// </summary>
    public class TimestampedDocumentWithAgeCacheEntry<TDocument>
    {
        private readonly Stopwatch _age = Stopwatch.StartNew();

        public TimestampedDocumentWithAgeCacheEntry(TDocument document, RandomSequence documentTimestamp)
        {
            Document = document;
            DocumentTimestamp = documentTimestamp;
        }

        public TDocument Document { get; }

        public RandomSequence DocumentTimestamp { get; }

        public TimeSpan Age => _age.Elapsed;
    }
}
