using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class StringHelper
    {
        public static bool EqualsIgnoringCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAnyOfIgnoringCase(this string value, IEnumerable<string> values)
        {
            return values.Any(v => value.EqualsIgnoringCase(v));
        }
    }
}
