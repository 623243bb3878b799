// Stands in for the attribute that marks a method as a Windows Installer custom action
// (Microsoft.Deployment.WindowsInstaller.CustomActionAttribute).
using System;

namespace Microsoft.Deployment.WindowsInstaller
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }
}
