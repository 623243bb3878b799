/*
 * Range checks for RandomSequence values. The first tests whether a change id falls in a range,
 * and the second tests whether one range lies inside another. Both treat a bound as matched only
 * on exact equality, and they compare interiors by Sequence alone.
 */
using System;

namespace CyveTor.Storage.ChangeLogs
{
    public static class RandomSequenceRangeExtensions
    {
        public static bool IsChangeInRange(this RandomSequenceRange range, RandomSequence changeId)
        {
            if (changeId == null)
            {
                throw new ArgumentNullException(nameof(changeId));
            }

            if (range == null)
            {
                return false;
            }

            // An endpoint must match both Sequence and RandomValue. For example, range (2,5)-(4,9)
            // admits (3,x) for any x but rejects (2,6).
            return changeId.Equals(range.From) || changeId.Equals(range.To) || ((changeId.Sequence > range.From.Sequence) && (changeId.Sequence < range.To.Sequence));
        }

        public static bool IsContainedWithin(this RandomSequenceRange range, RandomSequenceRange outerRange)
        {
            if (range == null)
            {
                return true;
            }

            if (outerRange == null)
            {
                return false;
            }

            return ((outerRange.From.Sequence < range.From.Sequence) || outerRange.From.Equals(range.From)) && ((outerRange.To.Sequence > range.To.Sequence) || outerRange.To.Equals(range.To));
        }
    }
}
