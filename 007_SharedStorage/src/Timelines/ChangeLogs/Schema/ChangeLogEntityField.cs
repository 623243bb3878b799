/*
 * Field in an entity type; a non-null ReferencedEntityTypeName makes it a reference field for the
 * reference index and dependency ordering.
 */
namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    public class ChangeLogEntityField
    {
        public ChangeLogEntityField(string name, string referencedEntityTypeName = null)
        {
            Name = name;
            ReferencedEntityTypeName = referencedEntityTypeName;
        }

        public string Name { get; private set; }
        public string ReferencedEntityTypeName { get; private set; }
    }
}
