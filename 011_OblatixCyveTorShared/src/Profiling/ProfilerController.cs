using System;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Shared.Profiling
{
    public static partial class ProfilerController
    {
        /// <summary>
        /// Writes the time spent per task name to the log, next to the process's whole run time.
        /// </summary>
        public static void Stop(Func<TimeSpan> getElapsed)
        {
            ApplicationLog.WriteInfo($"Profiler: total {getElapsed()}");
            foreach (var total in Profiler.GetTotals())
                ApplicationLog.WriteInfo($"Profiler: {total.Key} x{total.Value.Count} {total.Value.Elapsed}");
        }
    }
}
