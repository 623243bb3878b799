/*
 * Maps a schema type name to the generic timeline type name used for it. Application, document and
 * computer usage schemas map to the group name, and tag schemas map to the group list name.
 */
using System.Collections.Generic;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public static class SchemaToTimelineTypeNameConverter
    {
        public static string GetGenericTimelineTypeName( string typeName ) {
            // An unknown name throws KeyNotFoundException, and a null name throws
            // ArgumentNullException.
            return _genericTypeNameBySchemaName[typeName];
        }

        private static readonly Dictionary<string, string> _genericTypeNameBySchemaName =
            new Dictionary<string, string>
            {
                {ChangeLogSchemas.Application.Type.Name, "CyveTor/Generic/Group"},
                {ChangeLogSchemas.Document.Type.Name, "CyveTor/Generic/Group"},
                {ChangeLogSchemas.ComputerUsage.Type.Name, "CyveTor/Generic/Group"},
                {ChangeLogSchemas.Tag.Type.Name, "CyveTor/Generic/GroupList"}
            };
    }
}
