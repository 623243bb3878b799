namespace CyveTor.Client.Tracker.EventTracking.TrackerEvents
{
    /// <summary>
    /// The computer's use changes, e.g. the user goes away or comes back.
    /// </summary>
    public class ComputerUsageEvent : TrackerEvent
    {
        public ComputerUsageState State { get; set; }
    }

    /// <summary>
    /// Named as the computer usage timeline's group keys, "CyveTor/" + name.
    /// </summary>
    public enum ComputerUsageState
    {
        Active,
        Away,
        SessionLocked,
        PowerOff
    }
}
