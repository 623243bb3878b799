/*
 * Records seconds of time change for one entity, common key and hour, and defines a value key of
 * entity plus hour for use in hashing and grouping.
 */
using Oblatix.CyveTor.Shared;

namespace Shared.Storage.Reporting.ActivityReport
{
    public class ActivityReportTimeDelta
    {
        public ActivityReportTimeDelta()
        {
        }

        public int EntityId { get; set; }

        public ActivityReportCommonKey CommonKey { get; set; }

        public Hour Hour { get; set; }

        public int DeltaSeconds { get; set; }
    }

    internal class GroupTimeChangeKey
    {
        public GroupTimeChangeKey(int entityId, Hour hour)
        {
            EntityId = entityId;
            Hour = hour;
        }

        public int EntityId { get; }
        public Hour Hour { get; }

        public override bool Equals(object obj)
        {
            // A null or an object of another type gives a null here, so the private overload
            // returns false.
            return Equals(obj as GroupTimeChangeKey);
        }

        private bool Equals(GroupTimeChangeKey other)
        {
            return other != null && EntityId == other.EntityId && Hour.Equals(other.Hour);
        }

        public override int GetHashCode()
        {
            // EntityId is multiplied by 397 before the XOR so that keys with close values collide
            // less often; equality uses the same two fields, so equal keys hash alike.
            return EntityId * 397 ^ Hour.GetHashCode();
        }
    }
}
