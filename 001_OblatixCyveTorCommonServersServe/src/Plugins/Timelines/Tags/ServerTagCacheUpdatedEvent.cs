using System;
using CyveTor.Client.Synchronization;

namespace Oblatix.CyveTor.Common.Plugins.Timelines.Tags
{
	/// <summary>
	/// Published after an update of the server tag cache; Error is null on success.
	/// </summary>
	public class ServerTagCacheUpdatedEvent
	{
		public ServerTagCacheUpdatedEvent(SettingsServer server, Exception error)
		{
			Server = server;
			Error = error;
		}

		public SettingsServer Server { get; }

		public Exception Error { get; }
	}
}
