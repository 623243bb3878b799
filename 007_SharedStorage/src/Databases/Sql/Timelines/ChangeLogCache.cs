using System.Collections.Generic;

namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>
    /// The latest stored state of each change log, as saved or read. A change log's content size
    /// never changes, so a cached entry answers it whatever its timestamp.
    /// </summary>
    public class ChangeLogCache
    {
        private readonly Dictionary<string, SqlChangeLog> _changeLogs = new Dictionary<string, SqlChangeLog>();

        public SqlChangeLog Get(string changeLogKey)
        {
            lock (_changeLogs)
            {
                SqlChangeLog changeLog;
                return _changeLogs.TryGetValue(changeLogKey, out changeLog) ? changeLog : null;
            }
        }

        public void UpdateChangeLog(SqlChangeLog changeLog)
        {
            lock (_changeLogs)
                _changeLogs[changeLog.ChangeLog.ChangeLogKey] = changeLog;
        }

        public void Remove(string changeLogKey)
        {
            lock (_changeLogs)
                _changeLogs.Remove(changeLogKey);
        }
    }
}
