/*
 * Pairs a content id with its byte content.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ContentRow
    {
        public ContentRow(int contentId, byte[] content)
        {
            ContentId = contentId;

            // Stores the caller's array reference, not a copy.
            Content = content;
        }

        public int ContentId { get; private set; }

        public byte[] Content { get; private set; }
    }
}
