using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class EnumerableHelper
    {
        /// <summary>
        /// Same number of items, and each item of one has an equal item in the other, in any order.
        /// </summary>
        public static bool IsEqualTo<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<object, object, bool> equals)
        {
            var firstItems = first.ToArray();
            var secondItems = second.ToArray();
            return firstItems.Length == secondItems.Length
                && firstItems.All(f => secondItems.Any(s => equals(f, s)))
                && secondItems.All(s => firstItems.Any(f => equals(f, s)));
        }
    }
}
