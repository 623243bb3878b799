using Autofac;
using Shared.Storage.AppSettings;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Timelines;

namespace Shared.Storage
{
    /// <summary>
    /// Database setup and settings documents; the databases' own services come from their
    /// service providers, which StorageConfigurationService adds.
    /// </summary>
    public class StorageModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<StorageConfigurationService>().SingleInstance();
            builder.RegisterType<DatabaseInitializer>().SingleInstance();
            builder.RegisterType<DatabaseInitializationService>().SingleInstance();
            builder.RegisterType<SettingsDatabase>().SingleInstance();
            builder.RegisterType<DatabaseSettingsSource>().SingleInstance();
            builder.RegisterType<DatabaseSettingsSourceStartupService>().SingleInstance();
        }
    }
}
