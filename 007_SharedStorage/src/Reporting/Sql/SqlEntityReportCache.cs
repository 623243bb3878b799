using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Shared.Storage.Reporting.Sql
{
    /// <summary>
    /// Groups read from reports, by report and group id; a report's entries go when the report is
    /// written.
    /// </summary>
    public class SqlEntityReportCache
    {
        private readonly ConcurrentDictionary<Tuple<int, int>, ReportGroup> _groups = new ConcurrentDictionary<Tuple<int, int>, ReportGroup>();

        public ReportGroup GetGroup(int reportId, int groupId)
        {
            return _groups.TryGetValue(Tuple.Create(reportId, groupId), out var group) ? group : null;
        }

        public void UpdateGroup(int reportId, ReportGroup group)
        {
            _groups[Tuple.Create(reportId, group.GroupId)] = group;
        }

        /// <summary>
        /// Null clears every report.
        /// </summary>
        public void Clear(int? reportId)
        {
            if (reportId == null)
            {
                _groups.Clear();
                return;
            }
            foreach (var key in _groups.Keys.Where(k => k.Item1 == reportId.Value).ToArray())
                _groups.TryRemove(key, out _);
        }
    }
}
