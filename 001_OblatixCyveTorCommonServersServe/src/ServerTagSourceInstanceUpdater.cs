/*
 * Keeps the stored server tag source instances in line with the one server in the global settings.
 * Reconciliation runs on demand and on every settings change once subscribed: it picks out
 * instances of the server tag source, then creates or refreshes the instance for the current
 * server and removes the rest, or removes them all when no server is configured.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Shared;
using CyveTor.Client.Synchronization;

namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
	public class ServerTagSourceInstanceUpdater
	{
		private readonly IEventHub _eventHub;
		private readonly TagSourceService _tagSourceService;
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly object _syncRoot = new object();

		public ServerTagSourceInstanceUpdater(IEventHub eventHub, TagSourceService tagSourceService, GlobalAppSettings globalAppSettings)
		{
			_eventHub = eventHub;
			_tagSourceService = tagSourceService;
			_globalAppSettings = globalAppSettings;
		}

		public void SubscribeToServerUpdateEvents()
		{
			_globalAppSettings.Subscribe(OnSettingsChange);
		}

		private void OnSettingsChange(IGlobalAppSettingsSnapshot snapshot)
		{
			UpdateTagSourceInstances();
		}

		public void UpdateTagSourceInstances()
		{
			// The lock stops a settings-change callback and a direct call from interleaving their
			// reads, saves and removals.
			lock (_syncRoot)
			{
				var serverTagSourceInstances = _tagSourceService.GetTagSourceInstances()
					.Where(i => i.TagSource != null && i.TagSource.ServiceInfo.Id == "CyveTor.TagSource.ServerTags")
					.ToArray();

				var server = _globalAppSettings.GetSnapshot().GetServer();
				if (server != null)
					CreateOrUpdateTagSourceInstances(serverTagSourceInstances, server);
				else
					DeleteTagSourceInstances(serverTagSourceInstances, server);
			}
		}

		private void CreateOrUpdateTagSourceInstances(TagSourceInstance[] serverTagSourceInstances, SettingsServer server)
		{
			// Single throws unless exactly one tag source with this id is registered.
			var tagSource = _tagSourceService.GetTagSources().Single(ts => ts.ServiceInfo.Id == "CyveTor.TagSource.ServerTags");
			// SingleOrDefault throws if two instances share the server id; instances for other
			// server ids are removed here.
			var tagSourceInstance = serverTagSourceInstances.SingleOrDefault(i => ((ServerTagSourceSettings)i.Settings).ServerId == server.Id);
			DeleteTagSourceInstances(serverTagSourceInstances.Where(i => ((ServerTagSourceSettings)i.Settings).ServerId != server.Id).ToArray(), server);

			var name = server.Url;
			bool isApproved = true;
			// isApproved is always true here, so in practice the instance is rebuilt when it is
			// missing or its name no longer matches the server Url.
			if (tagSourceInstance == null || tagSourceInstance.Name != name || tagSourceInstance.IsApprovedTagSource != isApproved)
			{
				// Fires before saving, also for a new instance, whose old name is null; a Url
				// change from A to B publishes (B, A).
				if(tagSourceInstance?.Name != name)
					_eventHub.Publish(new Plugins.Timelines.Tags.ServerTagSourceServerBeforeChangeEvent(name, tagSourceInstance?.Name));

				// The rebuilt instance carries over the existing Id, update times, error and
				// timestamp; a new one gets Id 0 and the current UTC time.
				tagSourceInstance = new TagSourceInstance(
					tagSourceInstance?.Id ?? 0,
					tagSource,
					name,
					null,
					isApproved,
					new ServerTagSourceSettings { ServerId = server.Id },
					tagSourceInstance?.LastSuccessUpdateTime,
					tagSourceInstance?.LastUpdateTime,
					tagSourceInstance?.LastUpdateError,
					updatedUtcTime: tagSourceInstance?.UpdatedUtcTime ?? DateTime.UtcNow,
					timestamp: tagSourceInstance?.Timestamp);

				_tagSourceService.SaveTagSourceInstance(tagSourceInstance);
			}
		}

		private void DeleteTagSourceInstances(System.Collections.Generic.IEnumerable<TagSourceInstance> serverTagSourceInstances, SettingsServer server)
		{
			foreach (var instance in serverTagSourceInstances)
			{
				_tagSourceService.RemoveTagSourceInstance(instance.Id);
			}
		}
	}
}
