/*
 * Immutable record of which SystemEnvironment a timeline was last updated in and when, in UTC;
 * CreateNow stamps the moment of the call.
 */
using System;
using Oblatix.CyveTor.Shared.SystemInformation;

namespace Shared.Storage.Timelines
{
    public class TimelineLastUpdate
    {
        public TimelineLastUpdate(SystemEnvironment environment, DateTime updatedUtcTime)
        {
            Environment = environment;
            UpdatedUtcTime = updatedUtcTime;
        }

        public SystemEnvironment Environment { get; }
        public DateTime UpdatedUtcTime { get; }

        /// <summary>
        /// Reads DateTime.UtcNow directly rather than the Clock helper that TimelineProperty uses.
        /// </summary>
        public static TimelineLastUpdate CreateNow(SystemEnvironment environment)
        {
            return new TimelineLastUpdate(environment, DateTime.UtcNow);
        }
    }
}
