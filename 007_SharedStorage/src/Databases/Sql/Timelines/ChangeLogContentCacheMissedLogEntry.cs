/*
 * Records a missed content lookup for a change log key. It keeps a name plus a last sequence and a
 * content id, and either of these may be null.
 */
namespace Shared.Storage.Databases.Sql.Timelines
{
    public class ChangeLogContentCacheMissedLogEntry
    {
        public ChangeLogContentCacheMissedLogEntry(string changeLogKey, string name, int? lastSequence, int? contentId)
        {
            ChangeLogKey = changeLogKey;            
            Name = name;
            LastSequence = lastSequence;
            ContentId = contentId;

            // The stack is taken once here in the constructor, so later property assignments don't
            // refresh it.
            StackTrace = System.Environment.StackTrace;
        }

        public string ChangeLogKey { get; set; }

        public string Name { get; set; }

        public int? LastSequence { get; set; }

        public int? ContentId { get; set; }

        public string StackTrace { get; set; }
    }
}
