/*
 * Takes a read-only snapshot of a Process: its start time, handle and thread counts, memory sizes
 * and total processor time. The constructor is private, so Create is the only way to build one.
 */
using System;
using System.Diagnostics;
using Oblatix.CyveTor.Shared.Logging;

namespace Shared.Storage.Diagnostics
{
    public class DiagnosticsReportProcess
    {
        private DiagnosticsReportProcess(Process process)
        {
            StartTime = process.StartTime;
            HandleCount = process.HandleCount;
            // Only the number of threads is kept, not the thread objects themselves.
            ThreadCount = process.Threads.Count;
            WorkingSet = process.WorkingSet64;
            PrivateMemorySize = process.PrivateMemorySize64;
            VirtualMemorySize = process.VirtualMemorySize64;
            TotalProcessorTime = process.TotalProcessorTime;
        }

        public DateTime StartTime { get; }
        public int HandleCount { get; }
        public int ThreadCount { get; }
        public long WorkingSet { get; }
        public long PrivateMemorySize { get; }
        public long VirtualMemorySize { get; }
        public TimeSpan TotalProcessorTime { get; }

        public static DiagnosticsReportProcess Create(Process process)
        {
            try
            {
                // A null process gives null rather than an exception.
                return process == null ? null : new DiagnosticsReportProcess(process);
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return null;
            }
        }
    }
}
