namespace Oblatix.CyveTor.Common.TagSources
{
	public class TagSourceServiceInitializedEvent
	{
	}
}
