/*
 * Describes a change log schema type by name, version and optional base type, with value equality.
 * Two instances are equal when their names and versions match and their base types are equal in
 * turn, so a comparison walks the whole base chain.
 */
using System;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchemaType
    {
        public ChangeLogSchemaType(ChangeLogSchemaType baseType, string name, Version version)
        {
            BaseType = baseType;
            Name = name;
            Version = version;
        }

        public ChangeLogSchemaType BaseType { get; }
        public string Name { get; }
        public Version Version { get; }

        public override bool Equals( object obj ) { return Equals( obj as ChangeLogSchemaType ); }

        public override int GetHashCode() {
            // A null base type contributes 0, so a root type's hash starts from its name alone: (0
            // * 397) ^ nameHash equals nameHash.
            var hashCode = BaseType?.GetHashCode() ?? 0;
            hashCode = ( hashCode * 397 ) ^ ( Name?.GetHashCode() ?? 0 );
            hashCode = ( hashCode * 397 ) ^ ( Version?.GetHashCode() ?? 0 );

            return hashCode;
        }

        protected bool Equals( ChangeLogSchemaType other ) {
            return
                other != null &&
                Equals( BaseType, other.BaseType ) &&
                string.Equals( Name, other.Name ) &&
                Equals( Version, other.Version );
        }
    }
}
