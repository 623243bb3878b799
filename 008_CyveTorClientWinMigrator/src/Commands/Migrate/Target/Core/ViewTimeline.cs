/*
 * Holds one migrated view timeline as flat fields plus a free-form Properties dictionary.
 * GetPropertyValueOrDefault reads a dictionary entry by name, converts it to the requested type
 * and writes the converted value back, so later reads of the same type take the direct cast.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core
{
    public class ViewTimeline
    {
        public Int32 TimelineId { get; set; }

        public String TimelineKey { get; set; }

        public String SchemaName { get; set; }

        public String BaseSchemaName { get; set; }

        public String DisplayName { get; set; }

        public Int32 DisplayOrder { get; set; }

        public String SourceType { get; set; }
        
        public String SourceAddress { get; set; }

        public Int32 UpdateInterval { get; set; }

        public String Timestamp { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        public Dictionary<String, Object> Properties { get; set; }

        /// <summary>
        /// View timeline ids continue above the highest one migrated.
        /// </summary>
        [JsonIgnore]
        public Int32 GlobalSequence => TimelineId;
      
        public T GetPropertyValueOrDefault<T>(string name)
        {
            object value;

            // Properties must be non-null. A missing key returns default(T), for example 0 for
            // Int32 or null for String.
            if (!Properties.TryGetValue(name, out value))
            {
                return default(T);
            }

            if (value is T)
            {
                return (T)value;
            }

            T convertedValue;
            // Values read from JSON arrive as JToken and go through ToObject. Other values go
            // through Convert.ChangeType, which throws when no conversion exists.
            if (value is JToken)
            {
                convertedValue = ((JToken) value).ToObject<T>();
            }
            else
            {
                convertedValue = (T)Convert.ChangeType(value, typeof(T));
            }
            // Storing the converted value means a second call with the same T takes the cast
            // branch.
            Properties[name] = convertedValue;
            return convertedValue;
        }
    }
}
