using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared
{
    /// <summary>
    /// An immutable tree of settings. A key names a root value, or a path through nested objects
    /// with dots ("tracking.localStore.maxLogSize") when no root value has that whole name.
    /// </summary>
    public sealed class DynamicSettings : IEquatable<DynamicSettings>
    {
        private readonly JObject _root;

        public DynamicSettings()
            : this(new JObject())
        {
        }

        public DynamicSettings(string json)
            : this(string.IsNullOrEmpty(json) ? new JObject() : JObject.Parse(json))
        {
        }

        private DynamicSettings(JObject root)
        {
            _root = root;
        }

        public IEnumerable<string> GetAllRootKeys()
        {
            return _root.Properties().Select(p => p.Name).ToArray();
        }

        /// <summary>
        /// Plain values come back as .NET values, objects and arrays as JSON tokens; a missing key
        /// gives null.
        /// </summary>
        public object Get(string key)
        {
            var token = GetToken(key);
            if (token == null || token.Type == JTokenType.Null)
                return null;
            return token is JValue value ? value.Value : token.DeepClone();
        }

        public T Get<T>(string key)
        {
            var token = GetToken(key);
            if (token == null || token.Type == JTokenType.Null)
                return default(T);
            return token.ToObject<T>(JsonSerializer.Create(JsonSettings.Default));
        }

        public bool ContainsKey(string key)
        {
            return GetToken(key) != null;
        }

        /// <summary>
        /// Returns a new instance with the value set; null removes the key.
        /// </summary>
        public DynamicSettings Update(string key, object value)
        {
            var root = (JObject)_root.DeepClone();
            var path = _root.Property(key) != null || !key.Contains('.') ? new[] { key } : key.Split('.');

            var parent = root;
            for (var i = 0; i < path.Length - 1; i++)
            {
                if (!(parent[path[i]] is JObject child))
                {
                    child = new JObject();
                    parent[path[i]] = child;
                }
                parent = child;
            }

            var name = path[path.Length - 1];
            if (value == null)
                parent.Remove(name);
            else
                parent[name] = value as JToken ?? JToken.FromObject(value, JsonSerializer.Create(JsonSettings.Default));

            return new DynamicSettings(root);
        }

        /// <summary>
        /// Values of other win; nested objects are merged, arrays replaced.
        /// </summary>
        public DynamicSettings Merge(DynamicSettings other)
        {
            var root = (JObject)_root.DeepClone();
            root.Merge(other._root, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
            return new DynamicSettings(root);
        }

        public override string ToString()
        {
            return _root.ToString(Formatting.None);
        }

        public bool Equals(DynamicSettings other)
        {
            return !ReferenceEquals(other, null) && JToken.DeepEquals(_root, other._root);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DynamicSettings);
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public static bool operator ==(DynamicSettings left, DynamicSettings right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(DynamicSettings left, DynamicSettings right)
        {
            return !(left == right);
        }

        private JToken GetToken(string key)
        {
            var token = _root[key];
            if (token != null || !key.Contains('.'))
                return token;

            token = _root;
            foreach (var part in key.Split('.'))
            {
                token = (token as JObject)?[part];
                if (token == null)
                    return null;
            }
            return token;
        }
    }
}
