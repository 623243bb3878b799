/*
 * Immutable record of a stored document's identifying fields, with value equality over all six
 * fields, so two instances built from the same values compare and hash alike. WithId derives a
 * copy that differs only in Id.
 */
using System;


namespace Shared.Storage.DocumentDb
{
    public class DocumentMetadata
    {
        public DocumentMetadata(
            string id, 
            string key, 
            string index,
            string owner, 
            DateTime updatedUtcTime,
            string timestamp)
        {
            Id = id;
            Key = key;
            Index = index;
            Owner = owner;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        public string Id { get; }

        public string Key { get; }

        public string Index { get; }

        public string Owner { get; }

        public DateTime UpdatedUtcTime { get; }

        public string Timestamp { get; }

        /// <summary>
        /// Builds a new instance and leaves this one unchanged; every other field is carried over
        /// as is.
        /// </summary>
        public DocumentMetadata WithId(string id) =>
            new DocumentMetadata(
                id,
                Key,
                Index,
                Owner,
                UpdatedUtcTime,
                Timestamp);

        public override int GetHashCode()
        {
            // Multiply-and-XOR with 397 over each field in constructor order; unchecked lets the
            // products wrap on overflow instead of throwing, and a null string contributes 0.
            unchecked
            {
                var hashCode = Id?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (Key?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Index?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (Owner?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ UpdatedUtcTime.GetHashCode();
                hashCode = (hashCode * 397) ^ (Timestamp?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        /// <summary>
        /// A null argument, or one that is not a DocumentMetadata, becomes null through as, and the
        /// typed overload turns that into false.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as DocumentMetadata);

        public override string ToString() =>
            $"Id: {Id}; Key: {Key}; Index: {Index}; Owner: {Owner}; UpdatedUtcTime: {UpdatedUtcTime} " +
            $"Timestamp: {Timestamp}";

        /// <summary>
        /// string.Equals compares ordinally and treats two nulls as equal, which matches the hash
        /// using 0 for null.
        /// </summary>
        protected bool Equals(DocumentMetadata other)
            => other != null &&
            string.Equals(Id, other.Id) &&
            string.Equals(Key, other.Key) &&
            string.Equals(Index, other.Index) &&
            string.Equals(Owner, other.Owner) &&
            UpdatedUtcTime == other.UpdatedUtcTime &&
            string.Equals(Timestamp, other.Timestamp);
    }
}
