// Stands in for the Windows Installer message type (Microsoft.Deployment.WindowsInstaller.InstallMessage);
// the low bits of a message may carry button and icon flags.
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [Flags]
    public enum InstallMessage
    {
        User = 0x03000000
    }
}
