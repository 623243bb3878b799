/*
 * Registers the server tag source and its updater, and starts reconciling instances only after the
 * tag source service reports it is initialized.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Common.Plugins.Timelines.Tags;
using Oblatix.CyveTor.Common.TagSources;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Plugins;

namespace Oblatix.CyveTor.Common.Servers.ServerTags
{
    [Plugin]
    public class ServerTagsPlugin
    {
        private readonly ServerTagSourceInstanceUpdater _serverTagSourceInstanceUpdater;

        public ServerTagsPlugin(IServiceRegistry serviceRegistry, IEventHub eventHub, IServiceLocator serviceLocator)
        {
            serviceRegistry.RegisterInstance<ServerTagSourceInstanceUpdater>();
            serviceRegistry.RegisterInstance<ServerTagSource>();
            // This id must match the one the updater filters by, or the updater's Single lookup
            // throws and its filter finds no instances.
            serviceLocator.GetInstance<TagSourceService>().AddTagSource("CyveTor.TagSource.ServerTags", serviceLocator.GetInstance<ServerTagSource>());

            _serverTagSourceInstanceUpdater = serviceLocator.GetInstance<ServerTagSourceInstanceUpdater>();

            eventHub.Subscribe<TagSourceServiceInitializedEvent>(_ =>
            {
                OnTagSourceServiceInitialized();
            });
        }

        private void OnTagSourceServiceInitialized()
        {
            // The first reconciliation runs before subscribing, so settings changes are handled
            // only from then on.
            _serverTagSourceInstanceUpdater.UpdateTagSourceInstances();
            _serverTagSourceInstanceUpdater.SubscribeToServerUpdateEvents();
        }
    }
}
