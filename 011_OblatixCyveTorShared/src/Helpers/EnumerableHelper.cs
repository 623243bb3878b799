using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        /// <summary>
        /// Splits into consecutive batches of at most batchSize items; the last may be shorter.
        /// </summary>
        public static IEnumerable<T[]> Batch<T>(this IEnumerable<T> items, int batchSize)
        {
            if (batchSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(batchSize));

            var batch = new List<T>(batchSize);
            foreach (var item in items)
            {
                batch.Add(item);
                if (batch.Count == batchSize)
                {
                    yield return batch.ToArray();
                    batch.Clear();
                }
            }
            if (batch.Count > 0)
                yield return batch.ToArray();
        }

        /// <summary>
        /// Takes up to count items off the queue at once.
        /// </summary>
        public static IEnumerable<T> DequeueRange<T>(this Queue<T> queue, int count)
        {
            var items = new List<T>();
            while (items.Count < count && queue.Count > 0)
                items.Add(queue.Dequeue());
            return items;
        }

        public static IEnumerable<T> DequeueRange<T>(this ConcurrentQueue<T> queue, int count)
        {
            var items = new List<T>();
            while (items.Count < count && queue.TryDequeue(out var item))
                items.Add(item);
            return items;
        }

        /// <summary>
        /// The numbers from start up to and including end; none when end is below start.
        /// </summary>
        public static IEnumerable<int> Through(this int start, int end)
        {
            return end < start ? Enumerable.Empty<int>() : Enumerable.Range(start, end - start + 1);
        }
    }
}
