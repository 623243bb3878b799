using CyveTor.Storage;
using Oblatix.CyveTor.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client
{
    /// <summary>
    /// What synchronization compares of one side's timeline.
    /// </summary>
    public class TimelineSynchronizationState
    {
        public TimelineSynchronizationState(
            string timelineKey,
            string timelineName,
            SystemEnvironment homeEnvironment,
            ChangeLogSchemaType schemaType,
            RandomSequence lastPublicChangeId,
            int privateChangeCount,
            RandomSequence lastGarbageCollectedChangeId,
            bool isMaster,
            TimelineUpdateProtocol? updateProtocol)
        {
            TimelineKey = timelineKey;
            TimelineName = timelineName;
            HomeEnvironment = homeEnvironment;
            SchemaType = schemaType;
            LastPublicChangeId = lastPublicChangeId;
            PrivateChangeCount = privateChangeCount;
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
            IsMaster = isMaster;
            UpdateProtocol = updateProtocol;
        }

        public string TimelineKey { get; }
        public string TimelineName { get; }
        public SystemEnvironment HomeEnvironment { get; }
        public ChangeLogSchemaType SchemaType { get; }
        public RandomSequence LastPublicChangeId { get; }
        public int PrivateChangeCount { get; }
        public RandomSequence LastGarbageCollectedChangeId { get; }
        public bool IsMaster { get; }
        public TimelineUpdateProtocol? UpdateProtocol { get; }
    }
}
