namespace Shared.Storage.Databases.Sql.Timelines
{
    /// <summary>
    /// Splits a change log's sequences into windows of contentSize; a content row never spans two
    /// windows. With size 100, sequences 1..100 are index 0 and 101..200 index 1.
    /// </summary>
    public class ContentSequenceCalculator
    {
        public ContentSequenceCalculator(int contentSize)
        {
            ContentSize = contentSize;
        }

        public int ContentSize { get; }

        public int GetContentIndexBySequence(int sequence)
        {
            return (sequence - 1) / ContentSize;
        }

        public int GetFirstSequence(int contentIndex)
        {
            return contentIndex * ContentSize + 1;
        }

        public int GetLastSequence(int contentIndex)
        {
            return (contentIndex + 1) * ContentSize;
        }
    }
}
