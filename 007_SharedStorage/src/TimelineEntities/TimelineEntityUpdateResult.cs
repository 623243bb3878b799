/*
 * Outcomes a timeline entity update reports: success or one of three other results.
 */
namespace Shared.Storage.TimelineEntities
{
    public enum TimelineEntityUpdateResult
    {
        Success,
        MergeRequired,
        EntityAlreadyExists,
        EntityNotFound
    }
}
