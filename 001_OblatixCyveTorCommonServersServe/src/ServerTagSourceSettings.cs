/*
 * Settings naming the server whose tags a server tag instance fetches.
 */
using Oblatix.CyveTor.Common.TagSources;

namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
	public class ServerTagSourceSettings: ITagSourceSettings
	{
		public string ServerId { get; set; }
	}
}
