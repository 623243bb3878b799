/*
 * Holds a schema's type and its entity types by name. At construction it also orders the entity
 * types with TopologicalSort, treating the types named by each type's reference fields as its
 * dependencies. All constructors funnel into the dictionary one, so that ordering is always
 * computed. CreateInherited returns a copy whose type is derived from the current type plus a new
 * name and version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogSchema
    {
        public ChangeLogSchema(ChangeLogSchemaType type, params ChangeLogEntityType[] entityTypes)
            : this(type, entityTypes.ToReadOnlyDictionary(et => et.Name, et => et)) { }

        public ChangeLogSchema(ChangeLogSchemaType type, IEnumerable<ChangeLogEntityType> entityTypes)
            : this(type, entityTypes.ToReadOnlyDictionary(et => et.Name, et => et)) { }

        public ChangeLogSchema(ChangeLogSchemaType type, ReadOnlyDictionary<string, ChangeLogEntityType> entityTypes)
        {
            Type = type;
            EntityTypes = entityTypes;
            // Every referenced type name must be a key in EntityTypes, or the dictionary lookup in
            // the dependency selector fails.
            EntityTypesSortedByDependencies = TopologicalSort.Sort(
                EntityTypes.Values,
                et => EnumerateReferencedEntityTypeNames(et).Select(entityTypeName => EntityTypes[entityTypeName]));
        }

        public ChangeLogSchemaType Type { get; private set; }
        public ReadOnlyDictionary<string, ChangeLogEntityType> EntityTypes { get; private set; }
        public ChangeLogEntityType[] EntityTypesSortedByDependencies { get; private set; }

        public ChangeLogSchema CreateInherited(string name, Version version)
        {
            var clone = Clone();
            // Only the copy's Type is replaced; the original schema keeps its own type.
            clone.Type = new ChangeLogSchemaType(clone.Type, name, version);
            return clone;
        }

        private ChangeLogSchema Clone()
        {
            // The copy shares the same EntityTypes dictionary, and its dependency order is
            // recomputed in the constructor.
            return new ChangeLogSchema(Type, EntityTypes);
        }

        private IEnumerable<string> EnumerateReferencedEntityTypeNames(ChangeLogEntityType entityType)
        {
            // Distinct makes a type referenced by several fields count as one dependency.
            return entityType.Fields.Values.Where(f => f.ReferencedEntityTypeName != null).Select(f => f.ReferencedEntityTypeName).Distinct();
        }
    }
}
