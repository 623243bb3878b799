/*
 * Immutable filter description for document lookups: each With method copies the current query and
 * replaces one criterion, so calls can chain from All without changing earlier instances. A null
 * criterion means no filter on that field, and array criteria must hold 1 to 100 values.
 */
using System;


namespace Shared.Storage.DocumentDb
{
    public class DocumentQuery
    {
        public DocumentQuery()
        {
        }

        public string[] Ids { get; private set; }

        public string[] Keys { get; private set; }

        public string[] Indexes { get; private set; }

        public string[] Owners { get; private set; }

        public string Timestamp { get; private set; }

        /// <summary>
        /// Shallow copy: the new query shares the filter arrays by reference, so changing an array
        /// after passing it to a With method also changes every query that holds it.
        /// </summary>
        private DocumentQuery Clone() =>
            new DocumentQuery
            {
                Ids = Ids,
                Keys = Keys,
                Indexes = Indexes,
                Owners = Owners,
                Timestamp = Timestamp
            };

        /// <summary>
        /// Every filter is null here; the With methods clone before setting, so this shared
        /// instance is never altered by them.
        /// </summary>
        public static readonly DocumentQuery All = new DocumentQuery();

        public DocumentQuery WithIds(params string[] ids)
        {
            // A null array passes the check and clears the filter; an empty or oversized one
            // throws. For example, WithIds() with no arguments gives a zero-length array and
            // fails, and so do 101 ids.
            if (ids != null && (ids.Length == 0 || ids.Length > 100))
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {ids.Length}", nameof(ids));

            var query = Clone();
            query.Ids = ids;
            return query;
        }

        public DocumentQuery WithKeys(params string[] keys)
        {
            if (keys != null && (keys.Length == 0 || keys.Length > 100))
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {keys.Length}", nameof(keys));

            var query = Clone();
            query.Keys = keys;
            return query;
        }

        public DocumentQuery WithIndex(string index)
        {
            var query = Clone();
            // The single-value form needs no size check; a null index still yields a one-element
            // array holding null rather than a cleared filter.
            query.Indexes = new [] { index };
            return query;
        }

        public DocumentQuery WithIndexes(params string[] indexes)
        {
            if (indexes != null && (indexes.Length == 0 || indexes.Length > 100))
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {indexes.Length}", nameof(indexes));

            var query = Clone();
            query.Indexes = indexes;
            return query;
        }

        public DocumentQuery WithOwner(string owner)
        {
            var query = Clone();
            query.Owners = new[] { owner };
            return query;
        }

        public DocumentQuery WithOwners(params string[] owners)
        {
            if (owners != null && (owners.Length == 0 || owners.Length > 100))
                throw new ArgumentException($"Array must contain between 1 and 100 elements. Actual lengt: {owners.Length}", nameof(owners));

            var query = Clone();
            query.Owners = owners;
            return query;
        }

        public DocumentQuery WithTimestamp(string timestamp)
        {
            var query = Clone();
            query.Timestamp = timestamp;
            return query;
        }
    }
}
