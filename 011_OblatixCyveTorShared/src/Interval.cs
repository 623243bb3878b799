using System;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// From Start to End; intervals that only touch do not overlap.
    /// </summary>
    public class Interval<T> : IEquatable<Interval<T>> where T : IComparable<T>
    {
        public Interval(T start, T end)
        {
            Start = start;
            End = end;
        }

        public T Start { get; }
        public T End { get; }

        public bool Equals(Interval<T> other)
        {
            return other != null && Start.CompareTo(other.Start) == 0 && End.CompareTo(other.End) == 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Interval<T>);
        }

        public override int GetHashCode()
        {
            return Start.GetHashCode() * 397 ^ End.GetHashCode();
        }

        public override string ToString()
        {
            return $"[{Start}, {End})";
        }
    }

    public static partial class Interval
    {
        public static Interval<T> Create<T>(T start, T end) where T : IComparable<T>
        {
            return new Interval<T>(start, end);
        }
    }
}
