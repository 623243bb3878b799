/*
 * Stages a timeline status change can report, including failure.
 */
namespace CyveTor.Client.Synchronization
{
    public enum TimelineStatusChangeType
    {
        Started,
        Completed,
        ErrorOccured
    }

}
