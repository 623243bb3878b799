using System;

namespace Oblatix.CyveTor.Shared.SystemInformation
{
    public static partial class DotNetVersionFormatter
    {
        public static string FormatDotNetVersion(Version version)
        {
            return version == null ? null : ".NET " + version;
        }
    }
}
