using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Common;

namespace CyveTor.Client.TagCombinations
{
    /// <summary>
    /// Keeps the stored tag combination list after its first read; every save replaces it.
    /// </summary>
    public class TagCombinationListCache
    {
        private readonly ITagCombinationListDatabase _tagCombinationListDatabase;
        private readonly object _syncRoot = new object();
        private TagCombinationList _tagCombinationList;
        private bool _isLoaded;

        public TagCombinationListCache(ITagCombinationListDatabase tagCombinationListDatabase, IEventHub eventHub)
        {
            _tagCombinationListDatabase = tagCombinationListDatabase;
            eventHub.Subscribe<TagCombinationListSaved>(e => Set(e.UpdatedTagCombination));
        }

        public async Task<TagCombinationList> GetTagCombinationListAsync(CancellationToken cancellationToken)
        {
            lock (_syncRoot)
            {
                if (_isLoaded)
                    return _tagCombinationList;
            }

            var tagCombinationList = await _tagCombinationListDatabase.GetTagCombinationListAsync(cancellationToken).ConfigureAwait(false);
            lock (_syncRoot)
            {
                if (!_isLoaded)
                    Set(tagCombinationList);
                return _tagCombinationList;
            }
        }

        private void Set(TagCombinationList tagCombinationList)
        {
            lock (_syncRoot)
            {
                _tagCombinationList = tagCombinationList;
                _isLoaded = true;
            }
        }
    }
}
