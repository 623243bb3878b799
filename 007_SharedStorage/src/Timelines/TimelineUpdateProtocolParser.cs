/*
 * Converts the nullable TimelineUpdateProtocol to and from its exact text name, mapping null to
 * null in both directions and rejecting any other value with ArgumentOutOfRangeException.
 */
using System;

namespace Shared.Storage.Timelines
{
    public static class TimelineUpdateProtocolParser
    {
        public static string Format(this TimelineUpdateProtocol? updateProtocol)
        {
            if (updateProtocol == null)
                return null;

            switch (updateProtocol.Value)
            {
                case TimelineUpdateProtocol.Activities:
                    return "Activities";

                case TimelineUpdateProtocol.Changes:
                    return "Changes";

                default:
                    // Reached for any enum value without a name case here, such as a number cast
                    // to the enum.
                    throw new ArgumentOutOfRangeException("updateProtocol", updateProtocol, null);
            }
        }

        public static TimelineUpdateProtocol? Parse(string updateProtocol)
        {
            // The comparison is ordinal and case-sensitive, so "activities" falls through and
            // throws.
            if (String.Compare(updateProtocol, "Activities", StringComparison.Ordinal) == 0)
                return TimelineUpdateProtocol.Activities;

            if (String.Compare(updateProtocol, "Changes", StringComparison.Ordinal) == 0)
                return TimelineUpdateProtocol.Changes;

            // Null is tested only after both comparisons, which do not match it.
            if (updateProtocol == null)
                return null;

            throw new ArgumentOutOfRangeException("updateProtocol", updateProtocol, null);
        }
    }
}
