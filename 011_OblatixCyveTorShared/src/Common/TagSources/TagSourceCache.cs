using System.Collections.Concurrent;
using System.Linq;

namespace Oblatix.CyveTor.Common.TagSources
{
	/// <summary>
	/// Keeps the items and etag of each tag source instance in memory.
	/// </summary>
	public class TagSourceCache : ITagSourceCache
	{
		private readonly ConcurrentDictionary<int, (TagSourceItem[] Items, string ETag)> _entries = new ConcurrentDictionary<int, (TagSourceItem[] Items, string ETag)>();

		public void Update(int instanceId, TagSourceItem[] items, string etag, bool replace)
		{
			_entries.AddOrUpdate(instanceId, (items, etag), (_, old) => (replace ? items : old.Items.Concat(items).ToArray(), etag));
		}

		public TagSourceItem[] GetItems(int instanceId)
		{
			return _entries.TryGetValue(instanceId, out var entry) ? entry.Items : new TagSourceItem[0];
		}

		public string GetETag(int instanceId)
		{
			return _entries.TryGetValue(instanceId, out var entry) ? entry.ETag : null;
		}

		public void Remove(int instanceId)
		{
			_entries.TryRemove(instanceId, out _);
		}
	}
}
