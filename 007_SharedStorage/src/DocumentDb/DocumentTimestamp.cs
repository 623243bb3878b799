/*
 * Pairs a document Id with its timestamp string and compares instances by value on both fields.
 */
namespace Shared.Storage.DocumentDb
{
    public class DocumentTimestamp
    {
        public DocumentTimestamp(string id, string timestamp)
        {
            Id = id;
            Timestamp = timestamp;
        }

        public string Id { get; }

        public string Timestamp { get; }

        public override int GetHashCode()
        {
            // Uses the same 397 multiply-and-XOR scheme as the metadata hash; null fields hash to
            // 0 and overflow wraps.
            unchecked
            {
                var hashCode = Id?.GetHashCode() ?? 0;
                hashCode = (hashCode * 397) ^ (Timestamp?.GetHashCode() ?? 0);
                return hashCode;
            }
        }

        public override bool Equals(object obj) => Equals(obj as DocumentTimestamp);

        public override string ToString() => $"Id: {Id}; Timestamp: {Timestamp}";

        /// <summary>
        /// Compares both fields ordinally, with two nulls counting as equal; anything that is not a
        /// DocumentTimestamp is unequal.
        /// </summary>
        protected bool Equals(DocumentTimestamp other)
            => other != null && string.Equals(Id, other.Id) && string.Equals(Timestamp, other.Timestamp);
    }
}
