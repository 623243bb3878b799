/*
 * Identifies a category group by a timeline type and a group key hash, comparing by value so it
 * can serve as a dictionary key, and converts to and from a single slash-joined string.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Categories
{
    public class CategoryGroupKey
    {
        public CategoryGroupKey(string timelineType, string groupKeyHash)
        {
            TimelineType = timelineType;
            GroupKeyHash = groupKeyHash;
        }

        public string TimelineType { get; }

        public string GroupKeyHash { get; }

        public override bool Equals(object obj)
        {
            return Equals(obj as CategoryGroupKey);
        }

        protected bool Equals(CategoryGroupKey other)
        {
            // Both parts use ordinal string comparison, and two null parts count as equal.
            return other != null && 
                   string.Equals(TimelineType, other.TimelineType) && 
                   string.Equals(GroupKeyHash, other.GroupKeyHash);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Null parts hash as 0, and unchecked lets the multiply by 397 wrap on overflow
                // instead of throwing.
                return ((TimelineType?.GetHashCode() ?? 0) * 397) ^ (GroupKeyHash?.GetHashCode() ?? 0);
            }
        }

        public string Format()
        {
            // For example, "t" and "h" become "t/h".
            return $"{TimelineType}/{GroupKeyHash}";
        }

        public static CategoryGroupKey Parse(string value)
        {
            // Splits with SplitLast on the same separator Format writes, and uses Item1 as the
            // timeline type and Item2 as the hash.
            var pair = value.SplitLast("/");
            return new CategoryGroupKey(pair.Item1, pair.Item2);
        }
    }
}
