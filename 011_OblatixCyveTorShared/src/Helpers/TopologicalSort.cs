using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class TopologicalSort
    {
        /// <summary>
        /// The items ordered so that each comes after the items it depends on, otherwise keeping
        /// the given order; an item depending on itself is allowed, a longer cycle throws.
        /// </summary>
        public static T[] Sort<T>(IEnumerable<T> items, Func<T, IEnumerable<T>> getDependencies)
        {
            var sorted = new List<T>();
            var done = new HashSet<T>();
            var visiting = new HashSet<T>();

            void Visit(T item)
            {
                if (done.Contains(item))
                    return;
                if (!visiting.Add(item))
                    throw new InvalidOperationException($"Cyclic dependency at '{item}'.");
                foreach (var dependency in getDependencies(item).Where(d => !EqualityComparer<T>.Default.Equals(d, item)))
                    Visit(dependency);
                visiting.Remove(item);
                done.Add(item);
                sorted.Add(item);
            }

            foreach (var item in items)
                Visit(item);
            return sorted.ToArray();
        }
    }
}
