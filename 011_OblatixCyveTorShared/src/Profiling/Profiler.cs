using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Oblatix.CyveTor.Shared.Profiling
{
    /// <summary>
    /// Measures named pieces of work. Task nests under the task running in the same flow; NewTask
    /// starts a separate root. Totals per name are kept for ProfilerController.Stop.
    /// </summary>
    public static partial class Profiler
    {
        private static readonly AsyncLocal<ProfilerTask> _current = new AsyncLocal<ProfilerTask>();
        private static readonly Dictionary<string, ProfilerTotal> _totals = new Dictionary<string, ProfilerTotal>();

        /// <summary>
        /// details, when given, is kept with the task as its "details" info.
        /// </summary>
        public static IDisposable Task(string taskName, string details = null)
        {
            var task = Start(taskName, _current.Value);
            if (details != null)
                Info("details", details);
            return task;
        }

        public static IDisposable NewTask(string taskName)
        {
            return Start(taskName, null);
        }

        /// <summary>
        /// Attaches a value to the running task.
        /// </summary>
        public static void Info(string name, string value)
        {
            var task = _current.Value;
            if (task != null)
                lock (task.Info)
                    task.Info[name] = value;
        }

        internal static KeyValuePair<string, ProfilerTotal>[] GetTotals()
        {
            lock (_totals)
                return _totals.OrderByDescending(t => t.Value.Elapsed).ToArray();
        }

        private static IDisposable Start(string name, ProfilerTask parent)
        {
            var task = new ProfilerTask(parent == null ? name : parent.Name + "/" + name, parent);
            _current.Value = task;
            return task;
        }

        internal class ProfilerTotal
        {
            public int Count;
            public TimeSpan Elapsed;
        }

        private class ProfilerTask : IDisposable
        {
            private readonly ProfilerTask _parent;
            private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
            private bool _disposed;

            public ProfilerTask(string name, ProfilerTask parent)
            {
                Name = name;
                _parent = parent;
            }

            public string Name { get; }
            public Dictionary<string, string> Info { get; } = new Dictionary<string, string>();

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _stopwatch.Stop();
                lock (_totals)
                {
                    if (!_totals.TryGetValue(Name, out var total))
                        _totals.Add(Name, total = new ProfilerTotal());
                    total.Count++;
                    total.Elapsed += _stopwatch.Elapsed;
                }
                if (_current.Value == this)
                    _current.Value = _parent;
            }
        }
    }
}
