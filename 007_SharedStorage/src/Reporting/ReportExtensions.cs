/*
 * Decides whether a stored report still fits a timeline subscription: the three identifying keys
 * must agree, and the report's recorded position must not lag behind the timeline's.
 */
using System;

using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines;


namespace Shared.Storage.Reporting
{
    public static class ReportExtensions
    {
        public static bool IsValidForTimelineSubscription(this Report reportSubscription, TimelineSubscription timelineSubscription) { 
            // Two nulls count as a match; a missing report fits only a timeline that has no
            // position yet.
            if (timelineSubscription == null)
            { 
                return (reportSubscription == null);
            }

            if (reportSubscription == null) { 
                return timelineSubscription.SubscriptionPosition == null;
            }
            
            if (reportSubscription.SubscriptionKey != timelineSubscription.SubscriptionKey || 
                reportSubscription.TimelineKey != timelineSubscription.TimelineKey ||
                reportSubscription.TimelinePublishKey != timelineSubscription.TimelinePublishKey)
            {
                return false;
            }
            
            // Once the keys match, a report with no position yet is accepted.
            if (reportSubscription.SubscriptionPosition == null)
            { 
                return true;
            }
            
            // A report position ahead of the timeline's also passes: report sequence 5 against
            // timeline sequence 3 is valid, while 2 against 3 is not.
            return (timelineSubscription.SubscriptionPosition == null || 
                reportSubscription.SubscriptionPosition.Equals(timelineSubscription.SubscriptionPosition) ||
                reportSubscription.SubscriptionPosition.Sequence > timelineSubscription.SubscriptionPosition.Sequence);
        }
    }
}
