/*
 * Pairs a document's raw string content with its metadata; only the constructor sets either value.
 */
namespace Shared.Storage.DocumentDb
{
    public class DocumentRow
    {
        public DocumentRow(string content, DocumentMetadata metadata)
        {
            Content = content;
            Metadata = metadata;
        }

        public string Content { get; private set; }

        public DocumentMetadata Metadata { get; private set; }
    }
}
