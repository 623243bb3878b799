/*
 * Describes an entity type by its name, the name of its key field and its fields looked up by
 * field name. Both constructors end in the enumerable one.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogEntityType
    {
        public ChangeLogEntityType(string name, string keyFieldName, params ChangeLogEntityField[] fields)
            : this(name, keyFieldName, fields as IEnumerable<ChangeLogEntityField>) { }

        public ChangeLogEntityType(string name, string keyFieldName, IEnumerable<ChangeLogEntityField> fields)
        {
            Name = name;
            KeyFieldName = keyFieldName;
            // Fields are keyed by their Name, which GetReferencedEntities matches against the keys
            // of a change's value maps.
            Fields = fields.ToReadOnlyDictionary(f => f.Name, f => f);
        }

        public string Name { get; private set; }
        public string KeyFieldName { get; private set; }
        public ReadOnlyDictionary<string, ChangeLogEntityField> Fields { get; private set; }
    }
}
