using System;
using System.Linq;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace CyveTor.Client.ServerCommunication.V3.Resources
{
    public class V3TimelineSchemaResource
    {
        public string Name { get; set; }
        public string Version { get; set; }

        public static V3TimelineSchemaResource Create(ChangeLogSchemaType schemaType)
        {
            return new V3TimelineSchemaResource { Name = schemaType.Name, Version = schemaType.Version?.ToString() };
        }

        /// <summary>
        /// The known schema type of that name and version, else a type of its own.
        /// </summary>
        public ChangeLogSchemaType CreateSchemaType()
        {
            var version = Version == null ? null : System.Version.Parse(Version);
            return ChangeLogSchemas.All.Select(s => s.Type).FirstOrDefault(t => t.Name == Name && Equals(t.Version, version))
                   ?? new ChangeLogSchemaType(null, Name, version);
        }
    }
}
