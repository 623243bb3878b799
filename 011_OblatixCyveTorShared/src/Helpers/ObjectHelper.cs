using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class ObjectHelper
    {
        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// Runs the action with the value and hands the value back; callers use it after ?. so
        /// nothing runs for null.
        /// </summary>
        public static T Having<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
