/*
 * Tag source for server tags that passes its shared settings, message client and event hub into
 * every instance it creates, alongside each instance's own settings and cache timestamp.
 */
using Oblatix.CyveTor.Common.IoC;
using Oblatix.CyveTor.Common.Messaging;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
	public class ServerTagSource: BasicTagSource
	{
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly MessageClient _messageClient;
		private readonly IEventHub _eventHub;

		public ServerTagSource(ITagSourceCache tagSourceCache, GlobalAppSettings globalAppSettings, IEventHub eventHub, MessageClient messageClient)
			: base(tagSourceCache)
		{
			_globalAppSettings = globalAppSettings;
			_messageClient = messageClient;
			_eventHub = eventHub;
		}

		/// <summary>
		/// The cast requires settings of type ServerTagSourceSettings; any other type throws
		/// InvalidCastException.
		/// </summary>
		protected override BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp)
		{
			return new ServerTagSourceInstance((ServerTagSourceSettings)settings, cacheTimestamp, _globalAppSettings, _messageClient, _eventHub);
		}
	}
}
