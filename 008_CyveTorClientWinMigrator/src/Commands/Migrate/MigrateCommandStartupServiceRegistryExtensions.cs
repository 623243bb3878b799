/*
 * Registers the migrate command's five startup services on the registry in one chained call,
 * returning the same registry so callers can chain more registrations.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using Shared.Storage.AppSettings;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.Timelines;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate
{
    public static class MigrateCommandStartupServiceRegistryExtensions
    {
        public static IStartupServiceRegistry AddMigrateCommandStartupServices(this IStartupServiceRegistry startupServiceRegistry)
        {
            // Services are added in this order, with the one that writes the target connection
            // string into the settings first.
            return startupServiceRegistry
                .Add<MigrateConfigurationStartupService>()
                .Add<StorageConfigurationService>()
                .Add<DatabaseInitializationService>()
                .Add<DatabaseSettingsSourceStartupService>()
                .Add<MigrateStartupService>();
        }
    }
}
