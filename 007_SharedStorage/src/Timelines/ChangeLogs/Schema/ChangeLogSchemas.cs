using System;
using System.Linq;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// The known change-log schemas. Group timelines hold folders, groups and activities that point
    /// to one group; group-list timelines add group lists, and their activities point to a list.
    /// </summary>
    public static class ChangeLogSchemas
    {
        private static readonly Version Version1 = new Version(1, 0, 0, 0);

        public static readonly ChangeLogSchema Group = new ChangeLogSchema(
            new ChangeLogSchemaType(null, "CyveTor/Generic/Group", Version1),
            new ChangeLogEntityType(EntityTypes.Folder, "key",
                new ChangeLogEntityField("key"),
                new ChangeLogEntityField("name"),
                new ChangeLogEntityField("color")),
            new ChangeLogEntityType(EntityTypes.Group, "key",
                new ChangeLogEntityField("key"),
                new ChangeLogEntityField("name"),
                new ChangeLogEntityField("color"),
                new ChangeLogEntityField("folderId", EntityTypes.Folder)),
            new ChangeLogEntityType(EntityTypes.Activity, null,
                new ChangeLogEntityField("groupId", EntityTypes.Group),
                new ChangeLogEntityField("name"),
                new ChangeLogEntityField(ActivityTimeInterval.FieldName),
                new ChangeLogEntityField("notes"),
                new ChangeLogEntityField("isActive")));

        public static readonly ChangeLogSchema GroupList = new ChangeLogSchema(
            new ChangeLogSchemaType(null, "CyveTor/Generic/GroupList", Version1),
            new ChangeLogEntityType(EntityTypes.Folder, "key",
                new ChangeLogEntityField("key"),
                new ChangeLogEntityField("name"),
                new ChangeLogEntityField("color")),
            new ChangeLogEntityType(EntityTypes.Group, "key",
                new ChangeLogEntityField("key"),
                new ChangeLogEntityField("name"),
                new ChangeLogEntityField("color"),
                new ChangeLogEntityField("skipColor"),
                new ChangeLogEntityField("folderId", EntityTypes.Folder)),
            new ChangeLogEntityType(EntityTypes.GroupList, "groupIds",
                new ChangeLogEntityField("groupIds", EntityTypes.Group),
                new ChangeLogEntityField("color")),
            new ChangeLogEntityType(EntityTypes.Activity, null,
                new ChangeLogEntityField("groupListId", EntityTypes.GroupList),
                new ChangeLogEntityField(ActivityTimeInterval.FieldName),
                new ChangeLogEntityField("notes"),
                new ChangeLogEntityField("isActive")));

        public static readonly ChangeLogSchema Application = Group.CreateInherited("CyveTor/Applications", Version1);
        public static readonly ChangeLogSchema Document = Group.CreateInherited("CyveTor/Documents", Version1);
        public static readonly ChangeLogSchema ComputerUsage = Group.CreateInherited("CyveTor/ComputerUsage", Version1);
        public static readonly ChangeLogSchema Tag = GroupList.CreateInherited("CyveTor/Tags", Version1);

        public static readonly ChangeLogSchema[] All = { Application, Document, ComputerUsage, Tag };

        /// <summary>
        /// Null for a schema name that is not known.
        /// </summary>
        public static string GetDisplayName(string schemaTypeName)
        {
            if (schemaTypeName == Application.Type.Name) return "Applications";
            if (schemaTypeName == Document.Type.Name) return "Documents";
            if (schemaTypeName == ComputerUsage.Type.Name) return "Computer usage";
            if (schemaTypeName == Tag.Type.Name) return "Tags";
            return null;
        }

        /// <summary>
        /// Null for a schema name that is not known.
        /// </summary>
        public static ChangeLogSchema Get(string schemaTypeName)
        {
            return All.SingleOrDefault(s => s.Type.Name == schemaTypeName);
        }
    }
}
