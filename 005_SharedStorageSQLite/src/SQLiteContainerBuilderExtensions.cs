/*
 * Adds Autofac registration helpers that wire the SQLite storage layer into a ContainerBuilder.
 * RegisterSQLiteStorage uses reflection over the loaded assemblies to find the single platform
 * class for each of three SQLite service interfaces, and registers each as a singleton. It then
 * registers the portable SQLite provider, the update-provider factory and the registry table
 * provider, also as singletons. A static set of builders makes that work run at most once per
 * builder, so several database service providers can each call it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Builder;
using Oblatix.CyveTor.Shared.Helpers;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DatabaseBackup;
using Shared.Storage.DatabaseEncryption;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.DatabaseRegistry;
using Shared.Storage.SQLite.DatabaseBackup;
using Shared.Storage.SQLite.DatabaseEncryption;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;

namespace Shared.Storage.SQLite
{
    public static class SQLiteContainerBuilderExtensions
    {
        /// <summary>
        /// Builders already handled by RegisterSQLiteStorage; HashSet.Add returns false for a
        /// builder seen before, which skips the whole body and avoids duplicate registrations.
        /// </summary>
        private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

        public static void RegisterSQLiteStorage(this ContainerBuilder builder)
        {
            if (_registeredBuilders.Add(builder))
            {
                // Platform dependent ISQLiteDatabaseProvider:
                var sqliteDatabaseProviderType = FindPlatformProviderType<ISQLiteDatabaseProvider>();
                if (sqliteDatabaseProviderType == null)
                    throw new InvalidOperationException($"Platform specific SQLite provider '{typeof(ISQLiteDatabaseProvider)}' not found");
                builder.RegisterType(sqliteDatabaseProviderType)
                       .As<ISQLiteDatabaseProvider>()
                       .SingleInstance();

                // The backup and encryption implementations are exposed under the generic
                // IDatabaseBackupService and IDatabaseEncryptionService interfaces rather than
                // their SQLite-specific ones.
                var sqliteDatabaseBackupServiceType = FindPlatformProviderType<ISQLiteDatabaseBackupService>();
                if (sqliteDatabaseBackupServiceType != null)
                    builder.RegisterType(sqliteDatabaseBackupServiceType)
                           .As<IDatabaseBackupService>()
                           .SingleInstance();

                var sqliteDatabaseEncryptionServiceType = FindPlatformProviderType<ISQLiteDatabaseEncryptionService>();
                if (sqliteDatabaseEncryptionServiceType != null)
                    builder.RegisterType(sqliteDatabaseEncryptionServiceType)
                           .As<IDatabaseEncryptionService>()
                           .SingleInstance();

                builder.RegisterType<SQLiteDatabaseProvider>()
                       .SingleInstance();

                builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>()
                       .SingleInstance();

                builder.RegisterType<SQLiteDatabaseRegistryTableProvider>()
                       .SingleInstance();
            }
        }

        /// <summary>
        /// Forwards to the generic SQL updater registration and fixes its factory and registry
        /// table provider to the SQLite types that RegisterSQLiteStorage registers.
        /// </summary>
        public static void RegisterDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
        {
            builder.RegisterSqlDatabaseUpdater<SQLiteDatabaseUpdateProviderFactory, SQLiteDatabaseRegistryTableProvider>(getConnectionString, databaseName, updaters);
        }

        /// <summary>
        /// Searches only the assemblies already loaded into the current AppDomain at call time, so
        /// a platform assembly that is not yet loaded is not seen. Returns the one concrete class
        /// implementing T. Throws InvalidOperationException when there is none, or when there is
        /// more than one, in which case it names every candidate.
        /// </summary>
        private static Type FindPlatformProviderType<T>()
        {
            var implementingTypes = AppDomain.CurrentDomain.GetAssemblies()
                                             .Where(a => !a.IsDynamic)
                                             .SelectMany(a => a.GetTypesOrEmpty())
                                             .Where(t => t.IsClass && !t.IsAbstract && t.ImplementsInterface<T>())
                                             .ToArray();
            if (implementingTypes.Length == 0)
                throw new InvalidOperationException($"Platform specific SQLite provider '{typeof(T)}' not found");
            if (implementingTypes.Length > 1)
                throw new InvalidOperationException($"Multiple platform specific SQLite providers '{typeof(T)}' found: {string.Join(", ", implementingTypes.Select(t => t.FullName))}");
            return implementingTypes.Single();
        }
    }
}
