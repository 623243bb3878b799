namespace Oblatix.CyveTor.Common.TagSources
{
	public class TagSourceItem
	{
		public string[] Tags { get; set; }
	}
}
