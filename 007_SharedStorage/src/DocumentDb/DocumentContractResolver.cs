/*
 * Makes Json.NET write property names in camel case and drop the properties that the document
 * configuration for the type being serialized excludes. The configuration lookup is supplied by
 * the caller; when it returns null for a type, every property Json.NET finds is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Shared.Storage.DocumentDb
{
    public class DocumentContractResolver : DefaultContractResolver
    {
        private readonly Func<Type,DocumentConfiguration> _getConfiguration;

        public DocumentContractResolver(Func<Type, DocumentConfiguration> getConfiguration)
        {
            _getConfiguration = getConfiguration;
        }

        protected override string ResolvePropertyName(string propertyName)
        {
            return ToCamelCase(propertyName);
        }

        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            var configuration = _getConfiguration(type);
            var properties = base.CreateProperties(type, memberSerialization);
            // Filtering uses UnderlyingName, the CLR name, because the exclusion list holds CLR
            // names rather than camel-cased ones.
            return configuration == null ? properties : properties.Where(p => configuration.ShouldSerialize(p.UnderlyingName)).ToList();
        }

        private static string ToCamelCase(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;

            if (!char.IsUpper(s[0]))
                return s;

            char[] chars = s.ToCharArray();

            // Lowers the leading run of capitals but leaves the last capital of a run that is
            // followed by a lowercase letter: "URLValue" becomes "urlValue", "ID" becomes "id" and
            // "Name" becomes "name".
            for (int i = 0; i < chars.Length; i++)
            {
                bool hasNext = i + 1 < chars.Length;
                if (i > 0 && hasNext && !char.IsUpper(chars[i + 1]))
                    break;
                chars[i] = char.ToLowerInvariant(chars[i]);
            }

            return new string(chars);
        }
    }
}
