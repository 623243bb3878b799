using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Storage.Databases.Timelines;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// Immutable field values of an entity; every Add, Remove and Replace returns a new instance.
    /// </summary>
    [JsonConverter(typeof(EntityValuesConverter))]
    public class EntityValues : IReadOnlyDictionary<string, object>
    {
        public static readonly EntityValues Empty = new EntityValues(new KeyValuePair<string, object>[0]);

        private readonly Dictionary<string, object> _values;

        public EntityValues(IEnumerable<KeyValuePair<string, object>> values)
        {
            _values = new Dictionary<string, object>();
            foreach (var kv in values)
                _values[kv.Key] = kv.Value;
        }

        public static EntityValues CreateNonNullValues(params KeyValuePair<string, object>[] values)
        {
            return new EntityValues(values.Where(kv => kv.Value != null));
        }

        public object this[string key] => _values[key];

        public IEnumerable<string> Keys => _values.Keys;

        public IEnumerable<object> Values => _values.Values;

        public int Count => _values.Count;

        public bool ContainsKey(string key) => _values.ContainsKey(key);

        public bool TryGetValue(string key, out object value) => _values.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Values of the other set win; a null value there is kept as null, not removed.
        /// </summary>
        public EntityValues AddOrReplaceWith(IEnumerable<KeyValuePair<string, object>> values)
        {
            var result = new Dictionary<string, object>(_values);
            foreach (var kv in values)
                result[kv.Key] = kv.Value;
            return new EntityValues(result);
        }

        public EntityValues RemoveNullValues()
        {
            return new EntityValues(_values.Where(kv => kv.Value != null));
        }

        public EntityValues Remove(string key)
        {
            return new EntityValues(_values.Where(kv => kv.Key != key));
        }

        public T GetValue<T>(string key)
        {
            return ConvertValue<T>(_values[key]);
        }

        public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
        {
            object value;
            return _values.TryGetValue(key, out value) && value != null ? ConvertValue<T>(value) : defaultValue;
        }

        public T[] GetArrayOrDefault<T>(string key, T[] defaultValue)
        {
            object value;
            return _values.TryGetValue(key, out value) && value != null ? ConvertValue<T[]>(value) : defaultValue;
        }

        /// <summary>
        /// Compares by JSON value, so an int and a long of the same number, or an array and a
        /// read-only collection with the same items, are equal.
        /// </summary>
        public bool ValueEquals(EntityValues other)
        {
            return other != null && JToken.DeepEquals(JObject.FromObject(_values), JObject.FromObject(other._values));
        }

        /// <summary>
        /// Values read from JSON come as long, double, string, bool or read-only collections.
        /// </summary>
        private static T ConvertValue<T>(object value)
        {
            if (value == null || value is T)
                return (T)value;

            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsArray && !(value is string))
            {
                // A single value reads as an array of one, so a field holding one reference id
                // and a field holding several are read alike.
                var elementType = type.GetElementType();
                var source = value is IEnumerable items ? items.Cast<object>().ToArray() : new[] { value };
                var array = Array.CreateInstance(elementType, source.Length);
                for (var i = 0; i < source.Length; i++)
                    array.SetValue(source[i] == null ? null : Convert.ChangeType(source[i], elementType), i);
                return (T)(object)array;
            }

            return (T)Convert.ChangeType(value, type);
        }
    }
}
