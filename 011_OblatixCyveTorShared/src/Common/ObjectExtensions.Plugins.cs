using System;

namespace Oblatix.CyveTor.Common
{
    public static partial class ObjectExtensions
    {
        /// <summary>
        /// Runs the action on the value and hands the value back, so settings can be chained.
        /// </summary>
        public static T With<T>(this T value, Action<T> action)
        {
            action(value);
            return value;
        }
    }
}
