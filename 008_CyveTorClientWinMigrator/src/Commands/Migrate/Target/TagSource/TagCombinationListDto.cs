/*
 * Mutable document shape for a list of tag combinations. TagCombinationListDatabase overwrites its
 * id and Timestamp with values from the stored document's metadata.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{  
    public class TagCombinationListDto
    {
        private int _TagCombinationListId;
        /// <summary>
        /// Timestamp is not serialized into the document body and is filled from the metadata
        /// instead.
        /// </summary>
        private string _Timestamp;
        private string _CacheTimestamp;
        private TagCombinationDto[] _TagCombinations;
        public TagCombinationListDto()
        {
        }
        public int TagCombinationListId
        {
            get { return _TagCombinationListId; }
            set { _TagCombinationListId = value; }
        }
        public string Timestamp
        {
            get { return _Timestamp; }
            set { _Timestamp = value; }
        }
        public string CacheTimestamp
        {
            get { return _CacheTimestamp; }
            set { _CacheTimestamp = value; }
        }
        public TagCombinationDto[] TagCombinations
        {
            get { return _TagCombinations; }
            set { _TagCombinations = value; }
        }
    }
}
