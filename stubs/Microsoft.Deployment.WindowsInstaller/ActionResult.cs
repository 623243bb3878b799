// Stands in for the result a custom action returns to Windows Installer
// (Microsoft.Deployment.WindowsInstaller.ActionResult).
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success = 0,
        Failure = 2
    }
}
