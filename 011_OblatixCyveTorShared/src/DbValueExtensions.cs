using System;
using System.Globalization;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// Converts values read from a database; DBNull counts as null.
    /// </summary>
    public static partial class DbValueExtensions
    {
        public static string AsString(this object value)
        {
            return IsNull(value) ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int AsInt32(this object value)
        {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static int? AsNullableInt32(this object value)
        {
            return IsNull(value) ? (int?)null : value.AsInt32();
        }

        public static byte AsByte(this object value)
        {
            return Convert.ToByte(value, CultureInfo.InvariantCulture);
        }

        public static bool AsBoolean(this object value)
        {
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public static bool? AsNullableBoolean(this object value)
        {
            return IsNull(value) ? (bool?)null : value.AsBoolean();
        }

        /// <summary>
        /// Text is read as an ISO date (SQLite keeps dates as text).
        /// </summary>
        public static DateTime AsDateTime(this object value)
        {
            return value is string text
                ? DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The stored time taken as UTC.
        /// </summary>
        public static DateTime AsUtcDateTime(this object value)
        {
            var time = value.AsDateTime();
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        public static byte[] AsByteArray(this object value)
        {
            return IsNull(value) ? null : (byte[])value;
        }

        internal static T As<T>(this object value)
        {
            if (IsNull(value))
                return default(T);
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
        }

        private static bool IsNull(object value)
        {
            return value == null || value is DBNull;
        }
    }
}
