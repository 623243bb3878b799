using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Ioc;
using Oblatix.CyveTor.Shared.Ioc.Autofac;
using Oblatix.CyveTor.Shared.StartupServices;
using CyveTor.Client.Win.Migrator.CommandLineParsing;
using CyveTor.Client.Win.Migrator.Commands.Migrate;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Core;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.RecentSearch;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.Statistics;
using CyveTor.Client.Win.Migrator.Commands.Migrate.Target.TagSource;
using CyveTor.Client.Win.Migrator.Encryption;
using Oblatix.CyveTor.Common;
using Shared.Storage;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DocumentDb;

namespace CyveTor.Client.Win.Migrator.Infrastructure
{
    /// <summary>
    /// What the migrator's start and its startup services resolve.
    /// </summary>
    public class MigratorModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<GlobalAppSettings>().SingleInstance();
            // Resolved when asked for, so each snapshot holds the settings written so far.
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            builder.Register(c => new AutofacServiceLocator(c.Resolve<IContainer>())).As<IServiceLocator>().SingleInstance();
            builder.RegisterType<StartupServiceRegistry>().As<IStartupServiceRegistry>().SingleInstance();
            builder.RegisterType<StartupServiceController>().SingleInstance();
            builder.RegisterType<CommandLineParser>().SingleInstance();
            builder.RegisterType<ProgressReport>().SingleInstance();
            builder.RegisterType<TempFileHandler>().SingleInstance();

            builder.RegisterType<MigrateConfigurationStartupService>().SingleInstance();
            builder.RegisterType<MigrateStartupService>().SingleInstance();

            builder.RegisterAssemblyModules(typeof(StorageModule).Assembly);
            builder.RegisterType<PasswordEncryptor>().As<IPasswordEncryptor>().SingleInstance();
            // The migration's own document types go in a document database of their own, on the
            // storage's document file.
            builder.Register(c => new SqlDocumentDatabase(c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()));
            builder.RegisterType<TargetCoreDatabase>().SingleInstance();
            builder.RegisterType<StatisticsDatabase>().SingleInstance();
            builder.RegisterType<LastActiveTagDatabase>().SingleInstance();
            builder.RegisterType<RecentSearchesDatabase>().SingleInstance();
            builder.RegisterType<TagSourceInstanceDatabase>().SingleInstance();
            builder.RegisterType<TagCombinationListDatabase>().SingleInstance();
        }
    }
}
