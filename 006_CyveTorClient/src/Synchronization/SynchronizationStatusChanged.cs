/*
 * Event payload for a synchronization status change of one entity on one server. It carries the
 * change type, an optional progress value and an optional exception. ServerId, ChangeType,
 * Progress and Exception are fixed at construction, while EntityType and EntityKey can still be
 * reassigned afterwards.
 */
using System;

namespace CyveTor.Client.Synchronization
{
    public class SynchronizationStatusChanged
    {
        public SynchronizationStatusChanged(
            string serverId,
            SynchronizationEntityType entityType,
            string entityKey,
            SynchronizationStatusChangeType changeType,
            int? progress = null,
            Exception exception = null)
        {
            ServerId = serverId;
            EntityType = entityType;
            EntityKey = entityKey;
            ChangeType = changeType;
            Progress = progress;
            Exception = exception;
        }

        public string ServerId { get; }
        public SynchronizationEntityType EntityType { get; set; }
        public string EntityKey { get; set; }
        public SynchronizationStatusChangeType ChangeType { get; }
        public int? Progress { get; }
        public Exception Exception { get; }
    }
}
