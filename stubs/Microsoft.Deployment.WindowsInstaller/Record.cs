// Stands in for the Windows Installer record (Microsoft.Deployment.WindowsInstaller.Record) that
// carries the text of a message.
namespace Microsoft.Deployment.WindowsInstaller
{
    public class Record
    {
        public string FormatString { get; set; }
    }
}
