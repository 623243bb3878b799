namespace Oblatix.CyveTor.Common.TagSources
{
	public class TagSourceServiceInfo
	{
		public TagSourceServiceInfo(string id)
		{
			Id = id;
		}

		public string Id { get; }
	}
}
