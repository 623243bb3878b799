/*
 * Registers with Autofac one shared IDatabaseUpdater built from resolved services and
 * caller-supplied settings. The generic parameters choose which factory and registry-table
 * provider types are resolved. The connection string is computed from the container when the
 * updater is built, while the database name and updaters are captured as passed.
 */
using Autofac;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.DatabaseVersioning;
using System;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    public static class SqlContainerBuilderExtensions
    {
        #region Public Methods

        public static void RegisterSqlDatabaseUpdater<TUpdateProviderFactory, TRegistryTableProvider>(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
            where TUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
            where TRegistryTableProvider : IDatabaseRegistryTableProvider
        {
            // SingleInstance makes this lambda run only on first resolution. Both generic types
            // must be registered or Resolve throws, but an unregistered lock process-name provider
            // simply yields null.
            builder.Register((c) => new SqlDatabaseUpdater(
                updaterProviderFactory: c.Resolve<TUpdateProviderFactory>(),
                versionTable: new DatabaseVersionTable(),
                registryTable: new DatabaseRegistryTable(c.Resolve<TRegistryTableProvider>()),
                lockCurrentProcessNameProvider: c.ResolveOptional<IDatabaseLockCurrentProcessNameProvider>(),
                connectionString: getConnectionString(c),
                databaseName: databaseName,
                updaters: updaters
            )).As<IDatabaseUpdater>().SingleInstance();
        }

        #endregion Public Methods
    }
}
