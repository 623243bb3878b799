using System.Collections.Generic;
using Oblatix.CyveTor.Shared.DocumentTracking;

namespace Shared.Storage.Timelines.ChangeLogs.Schema.Operations
{
    /// <summary>
    /// Field values for entity operations, by schema type name.
    /// </summary>
    public static class ChangeLogSchemaOperations
    {
        public static IChangeLogFolderOperations Folder(string schemaTypeName)
        {
            return new FolderOperations(schemaTypeName == ChangeLogSchemas.Document.Type.Name);
        }

        public static IChangeLogGroupOperations Group(string schemaTypeName)
        {
            return new GroupOperations();
        }

        private class FolderOperations : IChangeLogFolderOperations
        {
            private readonly bool _isDocumentSchema;

            public FolderOperations(bool isDocumentSchema)
            {
                _isDocumentSchema = isDocumentSchema;
            }

            /// <summary>
            /// The key follows the name, except for the built-in document folders, whose key is
            /// a document type.
            /// </summary>
            public IEnumerable<KeyValuePair<string, object>> Rename(string currentKey, string newName)
            {
                if (!(_isDocumentSchema && (currentKey == DocumentTypes.WebSite || currentKey == DocumentTypes.File)))
                    yield return new KeyValuePair<string, object>("key", newName);
                yield return new KeyValuePair<string, object>("name", newName);
            }

            public IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor)
            {
                yield return new KeyValuePair<string, object>("color", newColor);
            }
        }

        private class GroupOperations : IChangeLogTagGroupOperations
        {
            public IEnumerable<KeyValuePair<string, object>> Rename(string oldName, string newName)
            {
                yield return new KeyValuePair<string, object>("name", newName);
            }

            public IEnumerable<KeyValuePair<string, object>> ChangeColor(string newColor)
            {
                yield return new KeyValuePair<string, object>("color", newColor);
            }

            public IEnumerable<KeyValuePair<string, object>> ChangeFolder(int? folderId)
            {
                yield return new KeyValuePair<string, object>("folderId", folderId);
            }

            public IEnumerable<KeyValuePair<string, object>> SkipColor(bool skipColor)
            {
                yield return new KeyValuePair<string, object>("skipColor", skipColor);
            }
        }
    }
}
