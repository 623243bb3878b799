using System;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Entities
{
    /// <summary>
    /// The byte stored for an entity type in entity source map tables.
    /// </summary>
    public static class EntitySourceIdMapEntityTypes
    {
        public static byte GetEntityTypeId(string entityType)
        {
            if (entityType == EntityTypes.Activity) return 1;
            if (entityType == EntityTypes.Group) return 2;
            if (entityType == EntityTypes.GroupList) return 3;
            if (entityType == EntityTypes.Folder) return 4;
            throw new ArgumentException("Unknown entity type: " + entityType, nameof(entityType));
        }
    }
}
