/*
 * Per-instance refresher for server tags: each Update asks the configured server for its tag
 * combinations, sending the last stored ETag, and writes any returned list into the shared tag
 * source cache. Each completed refresh, and each failure once the server is known, is announced on
 * the event hub so listeners can follow the cache state.
 */
using System;
using System.Linq;
using System.Threading;
using Oblatix.CyveTor.Common.Messaging;
using Oblatix.CyveTor.Common.Plugins.Timelines.Tags;
using Oblatix.CyveTor.Common.ServerHttp;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Tags;
using CyveTor.Client.Synchronization;

namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
	public class ServerTagSourceInstance: BasicTagSourceInstance
	{
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly MessageClient _messageClient;
		private readonly IEventHub _eventHub;
		private ServerTagSourceSettings _settings;
		private string _cacheTimestamp;

		public ServerTagSourceInstance(ServerTagSourceSettings settings, string cacheTimestamp, GlobalAppSettings globalAppSettings, MessageClient messageClient, IEventHub eventHub)
		{
			_settings = settings;
			_cacheTimestamp = cacheTimestamp;
			_globalAppSettings = globalAppSettings;
			_eventHub = eventHub;
			_messageClient = messageClient;
		}

		protected override void Update()
		{
            SettingsServer server = null;
		    try
		    {
		        server = _globalAppSettings.GetSnapshot().GetServer();

		        // A paused sync returns before any request, so neither the cache nor the event hub
		        // hears of this call.
		        if (server.IsSyncPaused)
                    return;

                var request = new ServerHttpGetTagSourceRequest
		        {
		            ETag = _cacheTimestamp
		        };

		        var getTagSourceResponse = _messageClient.GetAsync(request, CancellationToken.None).Result;
		        // A null list leaves the cache and the stored ETag untouched, yet the updated
		        // event below is still published with no error.
		        if (getTagSourceResponse.ServerTagCombinationList.TagCombinations != null)
		        {
		            var tagSourceItems = getTagSourceResponse.ServerTagCombinationList.TagCombinations.Select(tc => new TagSourceItem
		            {
		                Tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc)
		            }).ToArray();

		            string etag = getTagSourceResponse.ServerTagCombinationList.ETag;
		            TagSourceCache.Update(InstanceId, tagSourceItems, etag, true);
		            // Storing the ETag of the list just cached makes the next request carry it.
		            _cacheTimestamp = etag;
		        }

		        _eventHub.Publish(new ServerTagCacheUpdatedEvent(server, null));
		    }
		    catch (Exception ex)
		    {
		        // Server is still null when reading the snapshot failed, so the log falls back to
		        // the configured ServerId and no event is published; the exception is rethrown for
		        // the caller.
		        ApplicationLog.WriteError("Error updating server tag cache for server {0}.", server == null ? _settings.ServerId : server.Url);
                if (server != null)
		            _eventHub.Publish(new ServerTagCacheUpdatedEvent(server, ex));
		        throw;
		    }
		}

		public override void UpdateSettings(ITagSourceSettings settings)
		{
			_settings = (ServerTagSourceSettings)settings;
		}
	}
}
