using System;

namespace Oblatix.CyveTor.Shared
{
    public static partial class Clock
    {
        public static DateTime DateTimeUtcNow()
        {
            return DateTime.UtcNow;
        }
    }
}
