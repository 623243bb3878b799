using System.Collections.Generic;

namespace Oblatix.CyveTor.Shared.Helpers
{
    public static partial class DictionaryHelper
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
