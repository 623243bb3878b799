using System.Reactive.Concurrency;

namespace Oblatix.CyveTor.Shared
{
    public static partial class Schedulers
    {
        /// <summary>
        /// Runs observers on the task pool, off the thread that raised the notice.
        /// </summary>
        public static IScheduler TaskPool => TaskPoolScheduler.Default;
    }
}
