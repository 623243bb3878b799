/*
 * Two update protocols; Activities is zero, so it is the default.
 */
namespace Shared.Storage.Timelines
{
    public enum TimelineUpdateProtocol
    {
        Activities,
        Changes
    }
}
