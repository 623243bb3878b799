/*
 * Immutable event describing a timeline's synchronization start, completion or failure. The
 * exception is null except on failures.
 */
using System;

namespace CyveTor.Client.Synchronization
{
  public class TimelineSynchronizationStatusChanged
  {
    public TimelineSynchronizationStatusChanged(SettingsServerTimeline timeline, TimelineStatusChangeType changeType, Exception exception)
    {
      Timeline = timeline;
      ChangeType = changeType;
      Exception = exception;
    }

    public SettingsServerTimeline Timeline { get; }

    public TimelineStatusChangeType ChangeType { get; }

    public Exception Exception { get; }
  }
}
