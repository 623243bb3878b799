/*
 * Records a system environment together with a display name, an update time and a timestamp for
 * diagnostics. Instances are immutable, and the With methods return copies with one value
 * replaced.
 */
using System;
using Oblatix.CyveTor.Shared.SystemInformation;
using CyveTor.Storage;

namespace Shared.Storage.Timelines.Diagnostics
{
    public class TimelineEnvironment
    {
        public TimelineEnvironment(
            SystemEnvironment environment, string deviceDisplayName, DateTime updatedUtcTime, RandomSequence timestamp
        ) {
            // Both the environment and its ID are required, since the cache keys its entries by
            // environment ID.
            if (environment == null)
                throw new ArgumentNullException("environment");
            if (environment.EnvironmentId == null)
                throw new ArgumentNullException("EnvironmentId");

            Environment = environment;
            DeviceDisplayName = deviceDisplayName;
            UpdatedUtcTime = updatedUtcTime;
            Timestamp = timestamp;
        }

        public string DeviceDisplayName { get; }
        public DateTime UpdatedUtcTime { get; }
        public RandomSequence Timestamp { get; }

        public SystemEnvironment Environment { get; }

        /// <summary>
        /// Goes through the constructor, so a replacement environment without an ID throws just as
        /// it would at construction.
        /// </summary>
        public TimelineEnvironment WithEnvironment( SystemEnvironment environment ) {
            return new TimelineEnvironment( environment, DeviceDisplayName, UpdatedUtcTime, Timestamp );
        }

        public TimelineEnvironment WithDeviceDisplayName( string deviceDisplayName ) {
            return new TimelineEnvironment( Environment, deviceDisplayName, UpdatedUtcTime, Timestamp );
        }

        public string GetDisplayName() {
            // An explicit display name wins; otherwise the environment's device name is used,
            // which may itself be null.
            return DeviceDisplayName ?? Environment?.DeviceName;
        }
    }
}
