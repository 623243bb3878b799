using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.StartupServices;
using Shared.Storage;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.Windows;
using Shared.Storage.Timelines;
using Xunit;

// The storage registrations (RegisterSQLiteStorage and the like) keep unsynchronized static sets
// and must not run concurrently, as at a program's start: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Storage wired as the program wires it (SQLite provider, RegisterSQLiteStorage, 007's modules,
    /// the database service providers through StorageConfigurationService), on a data folder of
    /// its own, initialized by DatabaseInitializationService.
    /// </summary>
    public sealed class TestStorage : IDisposable
    {
        private TestStorage(string dataDir, GlobalAppSettings appSettings, IContainer container)
        {
            DataDir = dataDir;
            AppSettings = appSettings;
            Container = container;
        }

        public string DataDir { get; }

        public GlobalAppSettings AppSettings { get; }

        public IContainer Container { get; }

        public string CoreDatabasePath => Path.Combine(DataDir, "CyveTorCore.db");

        public string ReportsDatabasePath => Path.Combine(DataDir, "CyveTorReports.db");

        public T Resolve<T>() => Container.Resolve<T>();

        public static string CreateDataDir()
        {
            var dataDir = Path.Combine(Path.GetTempPath(), "cyvetor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDir);
            return dataDir;
        }

        /// <summary>
        /// A null dataDir makes a fresh folder; the same folder may be opened again after Dispose.
        /// </summary>
        public static async Task<TestStorage> CreateAsync(string dataDir = null, bool initialize = true, Action<ContainerBuilder> register = null)
        {
            dataDir = dataDir ?? CreateDataDir();
            var appSettings = new GlobalAppSettings(new DynamicSettings().Update(Tokens.DataDir, dataDir));

            IContainer container = null;
            var builder = new ContainerBuilder();
            builder.Register(c => container).As<IContainer>().SingleInstance().ExternallyOwned();
            builder.RegisterInstance(appSettings);
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterType<TempFileHandler>().SingleInstance();
            builder.RegisterType<WindowsSQLiteDatabaseProvider>().As<ISQLiteDatabaseProvider>().SingleInstance();
            builder.RegisterSQLiteStorage();
            builder.RegisterAssemblyModules(typeof(StorageModule).Assembly);
            register?.Invoke(builder);
            container = builder.Build();

            var storage = new TestStorage(dataDir, appSettings, container);
            await container.Resolve<StorageConfigurationService>().StartAsync(CancellationToken.None);
            if (initialize && await container.Resolve<DatabaseInitializationService>().StartAsync(CancellationToken.None) != StartupServiceStartResult.Hosted)
            {
                storage.Dispose();
                throw new InvalidOperationException("Database initialization failed.");
            }
            return storage;
        }

        public void Dispose()
        {
            Container.Resolve<DatabaseInitializer>().UninitializeAsync().Wait();
            Container.Dispose();
        }
    }
}
