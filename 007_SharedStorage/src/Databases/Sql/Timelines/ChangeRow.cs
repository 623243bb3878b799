/*
 * Pairs a last sequence number with a content id. Both are set in the constructor and are
 * read-only from outside.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeRow
    {
        public ChangeRow(int lastSequence, int contentId)
        {
            LastSequence = lastSequence;
            ContentId = contentId;
        }

        public int LastSequence { get; private set; }

        public int ContentId { get; private set; }
    }
}
