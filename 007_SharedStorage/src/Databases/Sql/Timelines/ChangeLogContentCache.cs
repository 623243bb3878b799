using System;
using System.Collections.Generic;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>
    /// Changes of content rows already read, by change log key and content id. Content rows are
    /// never changed once written, only deleted, so an entry stays valid until removed.
    /// </summary>
    public class ChangeLogContentCache
    {
        private const int MaxCount = 1000;

        private readonly Dictionary<Tuple<string, int>, Change[]> _changesByContent = new Dictionary<Tuple<string, int>, Change[]>();

        public Change[] Get(string changeLogKey, int contentId)
        {
            lock (_changesByContent)
            {
                Change[] changes;
                return _changesByContent.TryGetValue(Tuple.Create(changeLogKey, contentId), out changes) ? changes : null;
            }
        }

        public void Add(string changeLogKey, int contentId, Change[] changes)
        {
            lock (_changesByContent)
            {
                // Starts over when full rather than tracking use.
                if (_changesByContent.Count >= MaxCount)
                    _changesByContent.Clear();
                _changesByContent[Tuple.Create(changeLogKey, contentId)] = changes;
            }
        }

        public void Remove(string changeLogKey, int contentId)
        {
            lock (_changesByContent)
                _changesByContent.Remove(Tuple.Create(changeLogKey, contentId));
        }
    }
}
