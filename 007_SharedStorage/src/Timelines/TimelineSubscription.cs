/*
 * Describes one subscriber's read position on a timeline as an immutable value. Each change
 * returns a new copy. The extension method decides whether a stored position can still be used
 * against a given timeline: the keys must match, and the position must not be past the timeline's
 * last change.
 */
using System;
using CyveTor.Storage;

namespace Shared.Storage.Timelines
{
  public class TimelineSubscription
  {
    public TimelineSubscription(string subscriptionKey, string subscriptionName, string timelineKey, string timelinePublishKey, RandomSequence subscriptionPosition, DateTime updatedUtcTime, RandomSequence timestamp)
    {
      SubscriptionKey = subscriptionKey;
      SubscriptionName = subscriptionName;
      TimelineKey = timelineKey;
      TimelinePublishKey = timelinePublishKey;
      SubscriptionPosition = subscriptionPosition;
      UpdatedUtcTime = updatedUtcTime;
      Timestamp = timestamp;
    }

    public string SubscriptionKey { get; }
    public string SubscriptionName { get; }
    public string TimelineKey { get; }
    public string TimelinePublishKey { get; }
    public RandomSequence SubscriptionPosition { get; }
    public DateTime UpdatedUtcTime { get; }
    public RandomSequence Timestamp { get; }

    public static TimelineSubscription CreateNew(string subscriptionName, string timelineKey, string timelinePublishKey)
    {
      // A new subscription gets a random GUID key and the current UTC time, and has no position or
      // timestamp until one is set.
      return new TimelineSubscription(
        Guid.NewGuid().ToString(),
        subscriptionName,
        timelineKey,
        timelinePublishKey,
        null,
        DateTime.UtcNow,
        null);
    }

    /// <summary>
    /// A null position is rejected. The copy keeps the original UpdatedUtcTime.
    /// </summary>
    public TimelineSubscription UpdateSubscriptionPosition(RandomSequence newSubscriptionPosition)
    {
      if (newSubscriptionPosition == null)
        throw new ArgumentNullException();

      return new TimelineSubscription(
        SubscriptionKey,
        SubscriptionName,
        TimelineKey,
        TimelinePublishKey,
        newSubscriptionPosition,
        UpdatedUtcTime,
        Timestamp);
    }

    public TimelineSubscription SetTimestamp(RandomSequence timestamp)
    {
      return new TimelineSubscription(
        SubscriptionKey,
        SubscriptionName,
        TimelineKey,
        TimelinePublishKey,
        SubscriptionPosition,
        UpdatedUtcTime,
        timestamp);
    }
  }

  public static class TimelineSubscriptionExtensions
  {
    public static bool IsValidForTimeline(this TimelineSubscription timelineSubscription, Timeline timeline)
    {
      if (timeline == null)
        return false;

      // No subscription yet is treated as valid, so a caller can start fresh.
      if (timelineSubscription == null)
        return true;

      // A subscription made for another timeline or publish key is never valid here.
      if (timelineSubscription.TimelineKey != timeline.TimelineKey || timelineSubscription.TimelinePublishKey != timeline.PublishKey)
        return false;

      if (timelineSubscription.SubscriptionPosition == null)
        return true;

      var lastTimelineCommittedChange = timeline.GetLastChangeId();

      // The position must be the timeline's last change or behind it. For example, position 40
      // with last change 42 is valid. Last change 40 with a different ID is neither equal nor
      // greater, so it is invalid.
      return lastTimelineCommittedChange != null &&
        (lastTimelineCommittedChange.Equals(timelineSubscription.SubscriptionPosition) ||
        lastTimelineCommittedChange.Sequence > timelineSubscription.SubscriptionPosition.Sequence);
    }
  }
}
