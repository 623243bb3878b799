/*
 * Holds one timeline history record: an id, two keys, an event type name, dynamic event details,
 * the system environment and a creation time. The constructor assigns each argument to a get-only
 * property, so no value can be reassigned afterwards.
 */
using System;
using System.Dynamic;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineHistoryEntry
    {
        /// <summary>
        /// No argument is checked, so null strings or details are stored as given.
        /// </summary>
        public TimelineHistoryEntry(int timelineHistoryEntryId,
                                    string timelineKey,
                                    string timelinePublishKey,
                                    string eventType,
                                    ExpandoObject eventDetails,
                                    SystemEnvironment environment,
                                    DateTime createdUtcTime)
        {
            TimelineHistoryEntryId = timelineHistoryEntryId;
            TimelineKey = timelineKey;
            TimelinePublishKey = timelinePublishKey;
            EventType = eventType;
            // Only the reference is stored, so members added to the ExpandoObject later still show
            // through this property.
            EventDetails = eventDetails;
            Environment = environment;
            // The Kind of the DateTime is neither checked nor converted, so callers must pass a
            // UTC value.
            CreatedUtcTime = createdUtcTime;
        }

        public int TimelineHistoryEntryId { get; }

        public string TimelineKey { get; }

        public string TimelinePublishKey { get; }

        public string EventType { get; }

        public ExpandoObject EventDetails { get; }

        public SystemEnvironment Environment { get; }

        public DateTime CreatedUtcTime { get; }
    }
}
