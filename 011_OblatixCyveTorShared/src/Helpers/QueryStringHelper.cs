using System;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class QueryStringHelper
    {
        public static string UrlEncode(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }
    }
}
