namespace Oblatix.CyveTor.Common.TagSources
{
	/// <summary>
	/// A kind of tag source; it builds the runtime instances that fill the cache.
	/// </summary>
	public abstract class BasicTagSource
	{
		protected BasicTagSource(ITagSourceCache tagSourceCache)
		{
			TagSourceCache = tagSourceCache;
		}

		public TagSourceServiceInfo ServiceInfo { get; internal set; }

		protected ITagSourceCache TagSourceCache { get; }

		protected abstract BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp);

		public BasicTagSourceInstance CreateInstance(int instanceId, ITagSourceSettings settings, string cacheTimestamp)
		{
			var instance = CreateServerTagSourceInstance(settings, cacheTimestamp);
			instance.InstanceId = instanceId;
			instance.TagSourceCache = TagSourceCache;
			return instance;
		}
	}
}
