/*
 * Pairs a From and a To RandomSequence as the bounds of a range of changes. Equality and hashing
 * compare both ends by value, and a null end hashes as 0.
 */
namespace CyveTor.Storage
{
    public class RandomSequenceRange
    {
        public RandomSequenceRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }

        public RandomSequence From { get; private set; }

        public RandomSequence To { get; private set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as RandomSequenceRange);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((From != null ? From.GetHashCode() : 0) * 397) ^ (To != null ? To.GetHashCode() : 0);
            }
        }

        public bool Equals(RandomSequenceRange other)
        {
            // The two-argument Equals is the static object.Equals, which accepts null ends, so two
            // ranges that both have a null To can still be equal.
            return other != null && Equals(From, other.From) && Equals(To, other.To);
        }
    }
}
