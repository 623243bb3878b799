namespace Oblatix.CyveTor.Shared.StartupServices
{
    /// <summary>
    /// Error ends the start; DisableForThisProcess leaves the service out of the stop; every other
    /// value lets the start go on.
    /// </summary>
    public enum StartupServiceStartResult
    {
        Ok,
        Success,
        Started,
        StartedImmediately,
        Hosted,
        Completed,
        ContinueStartup,
        Pass,
        DisableForThisProcess,
        Error
    }
}
