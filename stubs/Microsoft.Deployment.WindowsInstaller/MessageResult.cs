// Stands in for the answer to a Windows Installer message (Microsoft.Deployment.WindowsInstaller.MessageResult).
namespace Microsoft.Deployment.WindowsInstaller
{
    public enum MessageResult
    {
        None = 0,
        Yes = 6,
        No = 7
    }
}
