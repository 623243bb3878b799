using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// Turns an entity key value into the text that is hashed for the entity key index; a list
    /// key (such as a group list's group ids) becomes its items joined by commas.
    /// </summary>
    public static class ChangeLogEntityKeyStringFactory
    {
        public static string CreateKeyString(object keyValue)
        {
            if (keyValue == null)
                throw new ArgumentNullException(nameof(keyValue));
            if (keyValue is string text)
                return text;
            if (keyValue is IEnumerable items)
                return string.Join(",", items.Cast<object>().Select(CreateKeyString));
            return Convert.ToString(keyValue, CultureInfo.InvariantCulture);
        }
    }
}
