using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared
{
    public static partial class IntervalExtensions
    {
        /// <summary>
        /// Sorts by start and merges overlapping or touching intervals; intervals whose end is not
        /// after their start are dropped.
        /// </summary>
        public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
        {
            return intervals.JoinIntervals(i => i.Start, i => i.End, Interval.Create);
        }

        /// <summary>
        /// The same for any items with a start and an end; create builds a joined item (it may
        /// return null for one it does not accept, which is then left out).
        /// </summary>
        public static IEnumerable<TItem> JoinIntervals<TItem, T>(this IEnumerable<TItem> items, Func<TItem, T> getStart, Func<TItem, T> getEnd, Func<T, T, TItem> create) where T : IComparable<T>
        {
            var sorted = items.Where(i => getEnd(i).CompareTo(getStart(i)) > 0).OrderBy(getStart).ToArray();
            if (sorted.Length == 0)
                yield break;

            var start = getStart(sorted[0]);
            var end = getEnd(sorted[0]);
            foreach (var item in sorted.Skip(1))
            {
                if (getStart(item).CompareTo(end) <= 0)
                {
                    if (getEnd(item).CompareTo(end) > 0)
                        end = getEnd(item);
                    continue;
                }

                var joined = create(start, end);
                if (joined != null)
                    yield return joined;
                start = getStart(item);
                end = getEnd(item);
            }

            var last = create(start, end);
            if (last != null)
                yield return last;
        }

        /// <summary>
        /// What of the intervals the others do not cover, joined and in order.
        /// </summary>
        public static IEnumerable<Interval<T>> SubtractIntervals<T>(this IEnumerable<Interval<T>> intervals, IEnumerable<Interval<T>> others) where T : IComparable<T>
        {
            var subtract = others.JoinIntervals().ToArray();
            foreach (var interval in intervals.JoinIntervals())
            {
                var start = interval.Start;
                foreach (var other in subtract)
                {
                    if (other.End.CompareTo(start) <= 0)
                        continue;
                    if (other.Start.CompareTo(interval.End) >= 0)
                        break;
                    if (other.Start.CompareTo(start) > 0)
                        yield return Interval.Create(start, other.Start);
                    if (other.End.CompareTo(start) > 0)
                        start = other.End;
                    if (start.CompareTo(interval.End) >= 0)
                        break;
                }
                if (start.CompareTo(interval.End) < 0)
                    yield return Interval.Create(start, interval.End);
            }
        }

        /// <summary>
        /// For each of the others (in the order given), the parts of the intervals that fall
        /// within it, in order; an other without any gets an empty array.
        /// </summary>
        public static IEnumerable<Tuple<TOther, Interval<T>[]>> IntervalIntersections<T, TOther>(this IEnumerable<Interval<T>> intervals, IEnumerable<TOther> others, Func<TOther, T> getStart, Func<TOther, T> getEnd) where T : IComparable<T>
        {
            var joined = intervals.JoinIntervals().ToArray();
            foreach (var other in others)
            {
                var otherStart = getStart(other);
                var otherEnd = getEnd(other);
                var parts = joined
                    .Select(i => Interval.Create(Max(i.Start, otherStart), Min(i.End, otherEnd)))
                    .Where(i => i.End.CompareTo(i.Start) > 0)
                    .ToArray();
                yield return Tuple.Create(other, parts);
            }
        }

        private static T Max<T>(T first, T second) where T : IComparable<T>
        {
            return first.CompareTo(second) >= 0 ? first : second;
        }

        private static T Min<T>(T first, T second) where T : IComparable<T>
        {
            return first.CompareTo(second) <= 0 ? first : second;
        }
    }
}
