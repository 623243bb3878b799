namespace Oblatix.CyveTor.Common.TagSources
{
	public interface ITagSourceCache
	{
		/// <summary>
		/// With replace the items take the place of the cached ones, otherwise they are added.
		/// </summary>
		void Update(int instanceId, TagSourceItem[] items, string etag, bool replace);

		TagSourceItem[] GetItems(int instanceId);

		string GetETag(int instanceId);

		void Remove(int instanceId);
	}
}
