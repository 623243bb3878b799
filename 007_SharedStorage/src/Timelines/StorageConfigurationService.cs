using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Shared.StartupServices;
using Shared.Storage.Databases;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Adds the storage services of every database to the built container, once the settings
    /// naming the databases are in place.
    /// </summary>
    public class StorageConfigurationService : IStartupService
    {
        private const string Engine = "SQLite";

        private readonly IContainer _container;

        public StorageConfigurationService(IContainer container)
        {
            _container = container;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var builder = new ContainerBuilder();
            builder.RegisterDatabaseServices(Engine);
            builder.Update(_container);
            // Upgrades and password changes work on copies in the temp folder.
            _container.Resolve<TempFileHandler>().EnsureTempDirectoryExists();
            return Task.FromResult(StartupServiceStartResult.Ok);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
